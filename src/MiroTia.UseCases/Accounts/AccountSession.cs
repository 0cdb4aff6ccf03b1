/*
 * Keeps the account's access token in memory and in the settings store, passes it to the account
 * API calls that need it, and turns the API's records into the view records the UI uses. A token
 * reaches memory in one of two ways. Signing in stores it with its expiry. RestoreAsync reads it
 * back, drops it when it has expired and loads the profile. Calls that read the token throw
 * InvalidOperationException while signed out. Signing out ends the session locally even when the
 * server refuses the token or cannot be reached, and clears the VPN profiles recorded by the last
 * refresh.
 */
using System.Globalization;
using System.Net;
using MiroTia.Accounts;
using MiroTia.Core.Connection;
using MiroTia.Storage;

namespace MiroTia.UseCases.Accounts;

/// <summary>
/// The signed-in account: holds the access token (kept in the settings store across starts),
/// passes it on every account API call and maps the wire records to the views the UI shows.
/// </summary>
public sealed class AccountSession(IAccountApiClient api, ISettingsStore settings, IVpnProfileStore profileStore) : IAccountSession
{
    /// <summary>
    /// Keys in the settings store. Cleared values are written as empty strings, which RestoreAsync
    /// treats as absent.
    /// </summary>
    public const string AccessTokenKey = "account.accessToken";
    public const string AccessTokenExpiresKey = "account.accessTokenExpiresAtUtc";
    public const string VpnProfileServersKey = "account.vpnProfileServers";

    private string? _accessToken;
    private DateTimeOffset _expiresAtUtc;

    public AccountView? Profile { get; private set; }

    /// <summary>
    /// True as soon as a token is in memory, even before the profile has been fetched.
    /// </summary>
    public bool IsAuthenticated => _accessToken is not null;

    /// <summary>
    /// Calls that pass the token read it through this, so calling one of them while signed out
    /// fails before any request is sent.
    /// </summary>
    private string Token => _accessToken ?? throw new InvalidOperationException("Войдите в аккаунт, чтобы продолжить.");

    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        // The store is read only when memory holds no token; after sign-in, the in-memory token
        // and expiry are used as they are.
        if (_accessToken is null)
        {
            var token = await settings.GetAsync(AccessTokenKey, cancellationToken);
            if (string.IsNullOrEmpty(token))
                return;
            _accessToken = token;
            // An expiry that is missing or fails to parse becomes the default value. The check
            // below treats that value as already expired, so the token is dropped.
            _expiresAtUtc = DateTimeOffset.TryParse(await settings.GetAsync(AccessTokenExpiresKey, cancellationToken),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expires) ? expires : default;
        }

        if (_expiresAtUtc <= DateTimeOffset.UtcNow)
        {
            await ForgetTokenAsync(cancellationToken);
            return;
        }

        // Only 401 and 403 end the session here. Other failures propagate and leave the token and
        // the last profile in place.
        try
        {
            Profile = ToView(await api.GetProfileAsync(Token, cancellationToken));
        }
        catch (HttpRequestException exception) when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            await ForgetTokenAsync(cancellationToken);
        }
    }

    public async Task RefreshVpnProfilesAsync(CancellationToken cancellationToken = default)
    {
        var profiles = await api.GetVpnProfilesAsync(Token, cancellationToken);
        // A store that keeps profiles per server saves every one under its server id. A plain
        // store keeps only the first profile, and an empty list saves nothing.
        if (profileStore is IVpnServerProfileStore serverProfiles)
        {
            foreach (var profile in profiles)
                await serverProfiles.SaveProfileAsync(profile.ServerId, profile.Profile, cancellationToken);
        }
        else if (profiles.Count > 0)
            await profileStore.SaveProfileAsync(profiles[0].Profile, cancellationToken);
        // The server ids are recorded comma-joined, so ids a and b become "a,b". LogoutAsync uses
        // this list to know which per-server profiles to clear.
        await settings.SetAsync(VpnProfileServersKey, string.Join(',', profiles.Select(x => x.ServerId)), cancellationToken);
    }

    public Task SendEmailVerificationAsync(CancellationToken cancellationToken = default) =>
        api.SendEmailVerificationAsync(Token, cancellationToken);

    public Task RequestPasswordResetAsync(string email, CancellationToken cancellationToken = default) =>
        api.RequestPasswordResetAsync(new PasswordResetRequest(email), cancellationToken);

    public async Task<AccountView> RegisterAsync(string email, string password, string? phoneNumber = null,
        CancellationToken cancellationToken = default) =>
        await SignInAsync(await api.RegisterAsync(new AccountCredentials(email, password, phoneNumber), cancellationToken), cancellationToken);

    public async Task<AccountView> LoginAsync(string email, string password,
        CancellationToken cancellationToken = default) =>
        await SignInAsync(await api.LoginAsync(new AccountCredentials(email, password), cancellationToken), cancellationToken);

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The server call is skipped when no token is held, but the local clean-up in finally
            // still runs.
            if (_accessToken is not null)
                await api.LogoutAsync(_accessToken, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }
            || AccountConnectionError.IsConnectionFailure(exception) && !cancellationToken.IsCancellationRequested)
        {
            // The server refused the token or could not be reached: the local sign-out below still ends the session.
        }
        finally
        {
            // Runs whether the server call succeeded, was swallowed above or threw something else.
            // It forgets the token first, then clears each recorded per-server profile, then the
            // single profile, and finally empties the recorded id list.
            await ForgetTokenAsync(cancellationToken);
            var servers = await settings.GetAsync(VpnProfileServersKey, cancellationToken) ?? "";
            if (profileStore is IVpnServerProfileStore serverProfiles)
            {
                foreach (var serverId in servers.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    await serverProfiles.ClearProfileAsync(serverId, cancellationToken);
            }
            await profileStore.ClearProfileAsync(cancellationToken);
            await settings.SetAsync(VpnProfileServersKey, "", cancellationToken);
        }
    }

    /// <summary>
    /// List calls map each record with the matching ToView overload and collect the results into a
    /// new list.
    /// </summary>
    public async Task<IReadOnlyList<AccountView>> ListAccountsAsync(CancellationToken cancellationToken = default) =>
        (await api.ListAccountsAsync(Token, cancellationToken)).Select(ToView).ToList();

    public async Task<AccountView> SetRoleAsync(Guid accountId, string role, CancellationToken cancellationToken = default) =>
        ToView(await api.SetRoleAsync(Token, accountId, role, cancellationToken));

    public async Task<SubscriptionRequestView> RequestSubscriptionAsync(string planId, CancellationToken cancellationToken = default) =>
        ToView(await api.CreateSubscriptionRequestAsync(Token, planId, cancellationToken));

    /// <summary>
    /// Only the URL of the created payment link is returned.
    /// </summary>
    public async Task<string> CreateTelegramPaymentLinkAsync(CancellationToken cancellationToken = default) =>
        (await api.CreateTelegramPaymentLinkAsync(Token, cancellationToken)).Url;

    public async Task<IReadOnlyList<SubscriptionRequestView>> ListMySubscriptionRequestsAsync(CancellationToken cancellationToken = default) =>
        (await api.ListMySubscriptionRequestsAsync(Token, cancellationToken)).Select(ToView).ToList();

    public async Task<IReadOnlyList<SubscriptionRequestView>> ListPendingSubscriptionRequestsAsync(CancellationToken cancellationToken = default) =>
        (await api.ListPendingSubscriptionRequestsAsync(Token, cancellationToken)).Select(ToView).ToList();

    public async Task<SubscriptionRequestView> ReviewSubscriptionRequestAsync(Guid requestId, string decision, string? note = null,
        CancellationToken cancellationToken = default) =>
        ToView(await api.ReviewSubscriptionRequestAsync(Token, requestId, decision, note, cancellationToken));

    public async Task<SupportConversationView> OpenSupportConversationAsync(CancellationToken cancellationToken = default) =>
        ToView(await api.OpenSupportConversationAsync(Token, cancellationToken));

    public async Task<IReadOnlyList<SupportConversationView>> ListSupportConversationsAsync(CancellationToken cancellationToken = default) =>
        (await api.ListSupportConversationsAsync(Token, cancellationToken)).Select(ToView).ToList();

    public async Task<SupportConversationView> CloseSupportConversationAsync(Guid conversationId, CancellationToken cancellationToken = default) =>
        ToView(await api.CloseSupportConversationAsync(Token, conversationId, cancellationToken));

    public async Task<IReadOnlyList<SupportMessageView>> ListSupportMessagesAsync(Guid conversationId, CancellationToken cancellationToken = default) =>
        (await api.ListSupportMessagesAsync(Token, conversationId, cancellationToken)).Select(ToView).ToList();

    public async Task<SupportMessageView> SendSupportMessageAsync(Guid conversationId, string text, CancellationToken cancellationToken = default) =>
        ToView(await api.SendSupportMessageAsync(Token, conversationId, text, cancellationToken));

    public Task<TrialStatus> GetTrialAsync(CancellationToken cancellationToken = default) =>
        api.GetTrialAsync(Token, cancellationToken);

    public async Task<TrialStatus> ClaimTrialAsync(CancellationToken cancellationToken = default) =>
        await ReloadProfileAfterAsync(api.ClaimTrialAsync(Token, cancellationToken), cancellationToken);

    public Task<ReferralStatus> GetReferralAsync(CancellationToken cancellationToken = default) =>
        api.GetReferralAsync(Token, cancellationToken);

    public async Task<ReferralStatus> SetReferrerAsync(int code, CancellationToken cancellationToken = default) =>
        await ReloadProfileAfterAsync(api.SetReferrerAsync(Token, code, cancellationToken), cancellationToken);

    public Task<AdminBusinessSummary> GetAdminBusinessAsync(CancellationToken cancellationToken = default) =>
        api.GetAdminBusinessAsync(Token, cancellationToken);

    public Task<AdminDashboard> GetAdminDashboardAsync(CancellationToken cancellationToken = default) =>
        api.GetAdminDashboardAsync(Token, cancellationToken);

    private async Task<AccountView> SignInAsync(AccountAuthResponse response, CancellationToken cancellationToken)
    {
        await settings.SetAsync(AccessTokenKey, response.AccessToken, cancellationToken);
        // Written in the round-trip "O" format, so RestoreAsync, which parses with the invariant
        // culture and RoundtripKind, reads back the same instant and offset.
        await settings.SetAsync(AccessTokenExpiresKey, response.ExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture), cancellationToken);
        // Memory is updated only after both values have been stored, so a failed write leaves the
        // in-memory session unchanged.
        _accessToken = response.AccessToken;
        _expiresAtUtc = response.ExpiresAtUtc;
        Profile = ToView(response.Profile);
        return Profile;
    }

    // A trial or a referrer's bonus days change the subscription: the profile is read again once the server took the change.
    private async Task<T> ReloadProfileAfterAsync<T>(Task<T> change, CancellationToken cancellationToken)
    {
        // The change task is already running when it arrives. If it faults, the exception
        // propagates and the profile is not re-read.
        var result = await change;
        Profile = ToView(await api.GetProfileAsync(Token, cancellationToken));
        return result;
    }

    private async Task ForgetTokenAsync(CancellationToken cancellationToken)
    {
        // Memory is cleared before the store, so IsAuthenticated is false even if a write below
        // fails.
        _accessToken = null;
        Profile = null;
        await settings.SetAsync(AccessTokenKey, "", cancellationToken);
        await settings.SetAsync(AccessTokenExpiresKey, "", cancellationToken);
    }

    /// <summary>
    /// Copies the record into the view field by field; the overloads below do the same for
    /// subscription requests, conversations and messages.
    /// </summary>
    private static AccountView ToView(AccountProfile x) => new(x.Id, x.Email, x.Role, x.CreatedAtUtc, x.Balance,
        x.SubscriptionLevel, x.SubscriptionExpiresAtUtc, x.EmailVerified, x.PhoneVerified, x.PhoneNumber!, x.AvatarId, x.PublicId);

    private static SubscriptionRequestView ToView(SubscriptionRequest x) => new(x.Id, x.UserId, x.UserEmail, x.PlanId,
        x.PlanName, x.Price, x.Currency, x.DurationDays, x.Status, x.RequestedAtUtc, x.ReviewedByAccountId,
        x.ReviewedAtUtc, x.ReviewNote!, x.PublicUserId);

    private static SupportConversationView ToView(SupportConversation x) => new(x.Id, x.UserId, x.CreatedAtUtc,
        x.UpdatedAtUtc, x.Status, x.LastMessage!, x.PublicUserId);

    private static SupportMessageView ToView(SupportMessage x) => new(x.Id, x.ConversationId, x.UserId, x.SenderId,
        x.SenderRole, x.Text, x.CreatedAtUtc, x.PublicUserId);
}
