/*
 * Defines the account contract that use cases call: a session interface for sign-in, roles,
 * subscription requests and support chat, plus view records and a fixed catalog of role
 * descriptions. The catalog is static data looked up by role id and does not depend on the
 * session. Every session operation is asynchronous and takes an optional cancellation token. The
 * trial, referral and admin summary members have default bodies, so an implementation can leave
 * them out.
 */
using MiroTia.Accounts;

namespace MiroTia.UseCases.Accounts;

/// <summary>
/// Immutable support chat message. Its Id is a long, while the conversation, user and sender are
/// Guids. PublicUserId is a separate integer carried next to the Guid UserId.
/// </summary>
public sealed record SupportMessageView(long Id, Guid ConversationId, Guid UserId, Guid SenderId,
    string SenderRole, string Text, DateTimeOffset CreatedAtUtc, int PublicUserId);

public sealed record AccountRoleView(string Id, string Name, string Description,
    IReadOnlyList<string> Permissions);

/// <summary>
/// Built once when the type initializes. Entry order matters because Describe falls back to the
/// first entry, User.
/// </summary>
public static class AccountRoleCatalog
{
    public static IReadOnlyList<AccountRoleView> All { get; } =
    [
        new("User", "Пользователь", "Обычный аккаунт клиента. Выдаётся автоматически после регистрации.",
        [
            "Войти, посмотреть свой ID, баланс и состояние подписки.",
            "Пользоваться доступными экранами приложения и настройками.",
            "Создавать обращение в поддержку, читать и отправлять сообщения только в своём чате.",
            "Не имеет доступа к списку аккаунтов и чужим обращениям."
        ]),
        new("Support", "Сотрудник поддержки", "Рабочий аккаунт специалиста, которому администратор назначил роль Support.",
        [
            "Видеть очередь открытых обращений и ID каждого пользователя.",
            "Читать историю и отвечать в чатах поддержки.",
            "Закрывать решённые обращения.",
            "Не может назначать роли и просматривать список аккаунтов."
        ]),
        new("Admin", "Администратор", "Доверенный аккаунт для управления доступом и работы с поддержкой.",
        [
            "Просматривать аккаунты и назначать роли User, Support и Admin.",
            "Выполнять все действия сотрудника поддержки.",
            "Нельзя понизить последнего активного администратора или снять роль Admin с самого себя.",
            "Пароли пользователей не показываются и хранятся только в виде стойких хешей."
        ])
    ];

    /// <summary>
    /// Compares Id ignoring case, so "admin" resolves to the Admin entry. A null, empty or unknown
    /// role such as "Guest" matches nothing and returns User instead of null.
    /// </summary>
    public static AccountRoleView Describe(string role) => All.FirstOrDefault(x =>
        string.Equals(x.Id, role, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}

/// <summary>
/// Profile and IsAuthenticated are synchronous properties. Every other member returns a Task, and
/// its cancellation token defaults to none.
/// </summary>
public interface IAccountSession
{
    AccountView Profile { get; }
    bool IsAuthenticated { get; }
    Task RestoreAsync(CancellationToken cancellationToken = default);
    Task RefreshVpnProfilesAsync(CancellationToken cancellationToken = default);
    Task SendEmailVerificationAsync(CancellationToken cancellationToken = default);
    Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default);
    /// <summary>
    /// phoneNumber is optional and defaults to null when the caller leaves it out.
    /// </summary>
    Task<AccountView> RegisterAsync(string email, string password, string phoneNumber = null,
        CancellationToken cancellationToken = default);
    Task<AccountView> LoginAsync(string email, string password,
        CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AccountView>> ListAccountsAsync(
        CancellationToken cancellationToken = default);
    Task<AccountView> SetRoleAsync(Guid accountId, string role,
        CancellationToken cancellationToken = default);
    Task<SubscriptionRequestView> RequestSubscriptionAsync(string planId,
        CancellationToken cancellationToken = default);
    Task<string> CreateTelegramPaymentLinkAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SubscriptionRequestView>> ListMySubscriptionRequestsAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SubscriptionRequestView>> ListPendingSubscriptionRequestsAsync(
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The decision is a free-form string that this contract does not constrain, and the note
    /// defaults to null.
    /// </summary>
    Task<SubscriptionRequestView> ReviewSubscriptionRequestAsync(Guid requestId,
        string decision, string note = null, CancellationToken cancellationToken = default);
    Task<SupportConversationView> OpenSupportConversationAsync(
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupportConversationView>> ListSupportConversationsAsync(
        CancellationToken cancellationToken = default);
    Task<SupportConversationView> CloseSupportConversationAsync(Guid conversationId,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupportMessageView>> ListSupportMessagesAsync(Guid conversationId,
        CancellationToken cancellationToken = default);
    Task<SupportMessageView> SendSupportMessageAsync(Guid conversationId, string text,
        CancellationToken cancellationToken = default);

    // Trial & referral (optional; default to "unsupported")
    Task<TrialStatus> GetTrialAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<TrialStatus>(null);
    /// <summary>
    /// These default bodies return an already completed task whose result is null, so callers must
    /// treat null as meaning not supported. The defaults are reachable only through an
    /// IAccountSession reference, not through the implementing class type.
    /// </summary>
    Task<ReferralStatus> GetReferralAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<ReferralStatus>(null);
    Task<AdminBusinessSummary> GetAdminBusinessAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<AdminBusinessSummary>(null);
    Task<AdminDashboard> GetAdminDashboardAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult<AdminDashboard>(null);
    /// <summary>
    /// The referrer is identified by an int code. By default nothing is stored and the result is
    /// null.
    /// </summary>
    Task<ReferralStatus> SetReferrerAsync(int code, CancellationToken cancellationToken = default)
        => Task.FromResult<ReferralStatus>(null);
    Task<TrialStatus> ClaimTrialAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<TrialStatus>(null);
}
