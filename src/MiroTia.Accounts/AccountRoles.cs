namespace MiroTia.Accounts;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Описание роли аккаунта для экрана администратора.
/// </summary>
/// <param name="Id">Стабильный код роли.</param>
/// <param name="Name">Название для интерфейса.</param>
/// <param name="Description">Пояснение администратору.</param>
/// <param name="Permissions">Понятный перечень действий.</param>
public sealed record AccountRoleDefinition(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<string> Permissions);

/// <summary>
/// Единый справочник ролей MiroTia Accounts. Хранит только человеко-понятное
/// описание ролей.
/// </summary>
public static class AccountRoles
{
    /// <summary>
    /// Describe falls back to All[0], and User is listed first. An unknown, null or empty role is
    /// therefore shown as User, so reordering All changes that fallback.
    /// </summary>
    public const string User = "User";
    /// <summary>
    /// Describe compares Id values ignoring case, so "support" and "SUPPORT" both resolve to this
    /// role. Two ids that differ only in case would make the second unreachable.
    /// </summary>
    public const string Support = "Support";
    /// <summary>
    /// The Admin rules in the permission text, such as keeping the last active administrator, are
    /// only descriptions; this class checks none of them.
    /// </summary>
    public const string Admin = "Admin";

    /// <summary>Текстовое описание неизвестной или сохранённой роли.</summary>
    public static AccountRoleDefinition Describe(string role) =>
        All.FirstOrDefault(x => string.Equals(x.Id, role, StringComparison.OrdinalIgnoreCase))
        ?? All[0];

    /// <summary>
    /// Все известные роли в общем порядке: клиент, специалист, администратор.
    /// Порядок важен для ожидаемого и очевидного интерфейса.
    /// </summary>
    public static IReadOnlyList<AccountRoleDefinition> All { get; } =
    [
        new AccountRoleDefinition(
            User,
            "Пользователь",
            "Обычный аккаунт клиента. Выдаётся автоматически после регистрации.",
            [
                "Войти, посмотреть свой ID, баланс и состояние подписки.",
                "Пользоваться доступными экранами приложения и настройками.",
                "Создавать обращение в поддержку, читать и отправлять сообщения только в своём чате.",
                "Не имеет доступа к списку аккаунтов и чужим обращениям."
            ]),
        new AccountRoleDefinition(
            Support,
            "Сотрудник поддержки",
            "Рабочий аккаунт специалиста, которому администратор назначил роль Support.",
            [
                "Видеть очередь открытых обращений и ID каждого пользователя.",
                "Читать историю и отвечать в чатах поддержки.",
                "Закрывать решённые обращения.",
                "Не может назначать роли и просматривать список аккаунтов."
            ]),
        new AccountRoleDefinition(
            Admin,
            "Администратор",
            "Доверенный аккаунт для управления доступом и работы с поддержкой.",
            [
                "Просматривать аккаунты и назначать роли User, Support и Admin.",
                "Выполнять все действия сотрудника поддержки.",
                "Нельзя понизить последнего активного администратора или снять роль Admin с самого себя.",
                "Пароли пользователей не показываются и хранятся только в виде стойких хешей."
            ])
    ];
}
