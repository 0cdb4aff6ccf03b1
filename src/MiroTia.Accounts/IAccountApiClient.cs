/*
 * Declares the contract for an account service client. It covers sign-up and sign-in, profile,
 * WireGuard peers, subscriptions, support chat and admin views. Implementations keep no token:
 * after sign-in, callers pass an access token string to each call that needs one. WireGuard agent
 * calls take a secret string instead. The admin dashboard, referral and trial members have default
 * bodies that throw NotSupportedException, so an implementation that does not override them still
 * compiles but fails when those members are called.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MiroTia.Accounts;

/// <summary>
/// Every member takes an optional CancellationToken that defaults to none.
/// </summary>
public interface IAccountApiClient
{
    /// <summary>
    /// Registration and login take the same credentials type and return the same auth response
    /// type.
    /// </summary>
    Task<AccountAuthResponse> RegisterAsync(AccountCredentials credentials, CancellationToken cancellationToken = default);
    Task<AccountAuthResponse> LoginAsync(AccountCredentials credentials, CancellationToken cancellationToken = default);
    Task<AccountProfile> GetProfileAsync(string accessToken, CancellationToken cancellationToken = default);
    Task SendEmailVerificationAsync(string accessToken, CancellationToken cancellationToken = default);
    Task RequestPasswordResetAsync(PasswordResetRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VpnServerProfile>> GetVpnProfilesAsync(string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// Provisioning returns a peer profile for the requested peer, while revocation identifies the
    /// peer only by a device id string.
    /// </summary>
    Task<WireGuardPeerProfile> ProvisionWireGuardPeerAsync(
        string accessToken,
        WireGuardPeerRequest peer,
        CancellationToken cancellationToken = default);
    Task RevokeWireGuardPeerAsync(string accessToken, string deviceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Agent command polling and acknowledgement use a secret rather than an account access token.
    /// </summary>
    Task<IReadOnlyList<WireGuardAgentCommand>> GetWireGuardAgentCommandsAsync(string secret, CancellationToken cancellationToken = default);
    /// <summary>
    /// The acknowledgement is sent as a single WireGuardAgentAck value.
    /// </summary>
    Task AcknowledgeWireGuardAgentCommandAsync(
        string secret,
        WireGuardAgentAck acknowledgement,
        CancellationToken cancellationToken = default);
    Task LogoutAsync(string accessToken, CancellationToken cancellationToken = default);

    // --- Admin panel ---
    Task<IReadOnlyList<AccountProfile>> ListAccountsAsync(string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// The role is passed as a free-form string, so the interface does not constrain which values
    /// are accepted.
    /// </summary>
    Task<AccountProfile> SetRoleAsync(string accessToken, Guid accountId, string role, CancellationToken cancellationToken = default);
    Task<SubscriptionRequest> CreateSubscriptionRequestAsync(string accessToken, string planId, CancellationToken cancellationToken = default);
    Task<TelegramPaymentLink> CreateTelegramPaymentLinkAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SubscriptionRequest>> ListMySubscriptionRequestsAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SubscriptionRequest>> ListPendingSubscriptionRequestsAsync(string accessToken, CancellationToken cancellationToken = default);
    /// <summary>
    /// The decision is a free-form string, and the note is optional with a default of null.
    /// </summary>
    Task<SubscriptionRequest> ReviewSubscriptionRequestAsync(
        string accessToken,
        Guid requestId,
        string decision,
        string? note = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Support conversations and their messages are addressed by Guid conversation id.
    /// </summary>
    Task<SupportConversation> OpenSupportConversationAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupportConversation>> ListSupportConversationsAsync(string accessToken, CancellationToken cancellationToken = default);
    Task<SupportConversation> CloseSupportConversationAsync(string accessToken, Guid conversationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupportMessage>> ListSupportMessagesAsync(string accessToken, Guid conversationId, CancellationToken cancellationToken = default);
    Task<SupportMessage> SendSupportMessageAsync(string accessToken, Guid conversationId, string text, CancellationToken cancellationToken = default);

    /// <summary>Admin dashboard: revenue, usage, retention and network health.</summary>
    Task<AdminBusinessSummary> GetAdminBusinessAsync(string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("The admin panel is not available in this client.");
    /// <summary>
    /// Like the other members with default bodies, this one throws NotSupportedException unless an
    /// implementation overrides it, so callers should be ready to catch it.
    /// </summary>
    Task<AdminDashboard> GetAdminDashboardAsync(string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("The admin panel is not available in this client.");

    Task<ReferralStatus> GetReferralAsync(string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Referrals are not available in this client.");
    /// <summary>
    /// The referral code is passed as an int.
    /// </summary>
    Task<ReferralStatus> SetReferrerAsync(string accessToken, int code, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Referrals are not available in this client.");

    /// <summary>Free trial.</summary>
    Task<TrialStatus> GetTrialAsync(string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Trial is not available in this client.");
    /// <summary>
    /// Both trial members throw NotSupportedException unless an implementation overrides them.
    /// </summary>
    Task<TrialStatus> ClaimTrialAsync(string accessToken, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("Trial is not available in this client.");
}
