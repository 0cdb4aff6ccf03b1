/*
 * Wraps a JSON-over-HTTP account service. Each public method picks an HTTP verb, a relative path,
 * an optional body and a credential, then hands them to the private SendAsync, which builds the
 * request, attaches a bearer token or an agent secret header, and either deserialises the JSON
 * reply or throws. User calls authenticate with an access token, the internal WireGuard command
 * calls use a shared secret instead, and register, login and password-reset send no credential.
 * The client keeps no state beyond the injected HttpClient, so calls can run concurrently as far
 * as that client allows.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MiroTia.Accounts;

/// <summary>
/// The HttpClient is captured from the primary constructor and never disposed here, so its lifetime
/// belongs to the caller. Every path below is relative, so the client needs a BaseAddress or
/// HttpClient.SendAsync throws InvalidOperationException.
/// </summary>
public sealed class AccountApiClient(HttpClient httpClient) : IAccountApiClient
{
    public Task<AdminBusinessSummary> GetAdminBusinessAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<AdminBusinessSummary>(HttpMethod.Get,
            "api/v1/admin/business", token: accessToken, cancellationToken: cancellationToken);
    public Task<AdminDashboard> GetAdminDashboardAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<AdminDashboard>(HttpMethod.Get,
            "api/v1/admin/dashboard", token: accessToken, cancellationToken: cancellationToken);
    public Task<ReferralStatus> GetReferralAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<ReferralStatus>(HttpMethod.Get,
            "api/v1/referral", token: accessToken, cancellationToken: cancellationToken);
    /// <summary>
    /// The anonymous object serialises as {"code":123} for code 123, because JsonContent.Create
    /// uses web defaults with camelCase names and the property is already lower case.
    /// </summary>
    public Task<ReferralStatus> SetReferrerAsync(
        string accessToken, int code, CancellationToken cancellationToken = default) =>
        SendAsync<ReferralStatus>(HttpMethod.Post,
            "api/v1/referral", new { code }, accessToken, cancellationToken);
    public Task<TrialStatus> GetTrialAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<TrialStatus>(HttpMethod.Get,
            "api/v1/trial", token: accessToken, cancellationToken: cancellationToken);
    public Task<TrialStatus> ClaimTrialAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<TrialStatus>(HttpMethod.Post,
            "api/v1/trial/claim", token: accessToken, cancellationToken: cancellationToken);

    /// <summary>
    /// Register and login pass no token, so SendAsync adds no Authorization header; the credentials
    /// travel only in the JSON body.
    /// </summary>
    public Task<AccountAuthResponse> RegisterAsync(
        AccountCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync<AccountAuthResponse>(HttpMethod.Post,
            "api/v1/auth/register", credentials, cancellationToken: cancellationToken);

    public Task<AccountAuthResponse> LoginAsync(
        AccountCredentials credentials, CancellationToken cancellationToken = default) =>
        SendAsync<AccountAuthResponse>(HttpMethod.Post,
            "api/v1/auth/login", credentials, cancellationToken: cancellationToken);

    public Task<AccountProfile> GetProfileAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<AccountProfile>(HttpMethod.Get,
            "api/v1/auth/me", token: accessToken, cancellationToken: cancellationToken);

    /// <summary>
    /// SendAsync&lt;object&gt; skips reading the reply body, so only the status code decides
    /// success; a non-2xx reply still throws.
    /// </summary>
    public async Task SendEmailVerificationAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        await SendAsync<object>(HttpMethod.Post,
            "api/v1/auth/email/verification", token: accessToken,
            cancellationToken: cancellationToken);

    public async Task RequestPasswordResetAsync(
        PasswordResetRequest request, CancellationToken cancellationToken = default) =>
        await SendAsync<object>(HttpMethod.Post,
            "api/v1/auth/password/forgot", request, cancellationToken: cancellationToken);

    /// <summary>
    /// The await is needed because Task&lt;List&lt;T&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;; awaiting unwraps the list, which then converts
    /// implicitly. The other list methods below follow the same pattern.
    /// </summary>
    public async Task<IReadOnlyList<VpnServerProfile>> GetVpnProfilesAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        await SendAsync<List<VpnServerProfile>>(HttpMethod.Get,
            "api/v1/vpn/profiles", token: accessToken, cancellationToken: cancellationToken);

    public Task<WireGuardPeerProfile> ProvisionWireGuardPeerAsync(
        string accessToken,
        WireGuardPeerRequest peer,
        CancellationToken cancellationToken = default) =>
        SendAsync<WireGuardPeerProfile>(HttpMethod.Post,
            "api/v1/vpn/wireguard/peer", peer, accessToken, cancellationToken);

    /// <summary>
    /// EscapeDataString keeps the device id in one path segment, so an id like "a/b" is sent as
    /// "a%2Fb" rather than adding a segment.
    /// </summary>
    public async Task RevokeWireGuardPeerAsync(
        string accessToken,
        string deviceId,
        CancellationToken cancellationToken = default) =>
        await SendAsync<object>(HttpMethod.Delete,
            "api/v1/vpn/wireguard/peer/" + Uri.EscapeDataString(deviceId),
            token: accessToken,
            cancellationToken: cancellationToken);

    /// <summary>
    /// Agent calls pass the secret through agentSecret instead of token, so the request carries the
    /// agent header and no bearer token.
    /// </summary>
    public async Task<IReadOnlyList<WireGuardAgentCommand>> GetWireGuardAgentCommandsAsync(
        string secret, CancellationToken cancellationToken = default) =>
        await SendAsync<List<WireGuardAgentCommand>>(HttpMethod.Get,
            "api/v1/internal/wireguard/commands", agentSecret: secret,
            cancellationToken: cancellationToken);

    public async Task AcknowledgeWireGuardAgentCommandAsync(
        string secret,
        WireGuardAgentAck acknowledgement,
        CancellationToken cancellationToken = default) =>
        await SendAsync<object>(HttpMethod.Post,
            "api/v1/internal/wireguard/ack", acknowledgement,
            agentSecret: secret, cancellationToken: cancellationToken);

    public async Task LogoutAsync(string accessToken, CancellationToken cancellationToken = default) =>
        await SendAsync<object>(HttpMethod.Post,
            "api/v1/auth/logout", token: accessToken, cancellationToken: cancellationToken);

    public async Task<IReadOnlyList<AccountProfile>> ListAccountsAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        await SendAsync<List<AccountProfile>>(HttpMethod.Get,
            "api/v1/admin/accounts", token: accessToken, cancellationToken: cancellationToken);

    /// <summary>
    /// Guid interpolation uses the default hyphenated format, which contains no reserved URL
    /// characters, so no escaping is needed here, unlike the string device id above.
    /// </summary>
    public Task<AccountProfile> SetRoleAsync(
        string accessToken, Guid accountId, string role,
        CancellationToken cancellationToken = default) =>
        SendAsync<AccountProfile>(HttpMethod.Put,
            $"api/v1/admin/accounts/{accountId}/role",
            new SetAccountRoleRequest(role), accessToken, cancellationToken);

    public Task<TelegramPaymentLink> CreateTelegramPaymentLinkAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<TelegramPaymentLink>(HttpMethod.Post,
            "api/v1/payments/telegram-link", token: accessToken, cancellationToken: cancellationToken);

    public Task<SubscriptionRequest> CreateSubscriptionRequestAsync(
        string accessToken, string planId, CancellationToken cancellationToken = default) =>
        SendAsync<SubscriptionRequest>(HttpMethod.Post,
            "api/v1/subscriptions/requests", new CreateSubscriptionRequest(planId),
            accessToken, cancellationToken);

    public async Task<IReadOnlyList<SubscriptionRequest>> ListMySubscriptionRequestsAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        await SendAsync<List<SubscriptionRequest>>(HttpMethod.Get,
            "api/v1/subscriptions/requests", token: accessToken, cancellationToken: cancellationToken);

    public async Task<IReadOnlyList<SubscriptionRequest>> ListPendingSubscriptionRequestsAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        await SendAsync<List<SubscriptionRequest>>(HttpMethod.Get,
            "api/v1/admin/subscriptions/requests", token: accessToken,
            cancellationToken: cancellationToken);

    /// <summary>
    /// The note is optional and is serialised as null in the review body when omitted.
    /// </summary>
    public Task<SubscriptionRequest> ReviewSubscriptionRequestAsync(
        string accessToken, Guid requestId, string decision, string? note = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<SubscriptionRequest>(HttpMethod.Post,
            $"api/v1/admin/subscriptions/requests/{requestId}/review",
            new ReviewSubscriptionRequest(decision, note), accessToken, cancellationToken);

    public Task<SupportConversation> OpenSupportConversationAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync<SupportConversation>(HttpMethod.Post,
            "api/v1/support/conversations", token: accessToken, cancellationToken: cancellationToken);

    public async Task<IReadOnlyList<SupportConversation>> ListSupportConversationsAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        await SendAsync<List<SupportConversation>>(HttpMethod.Get,
            "api/v1/support/conversations", token: accessToken, cancellationToken: cancellationToken);

    public Task<SupportConversation> CloseSupportConversationAsync(
        string accessToken, Guid conversationId, CancellationToken cancellationToken = default) =>
        SendAsync<SupportConversation>(HttpMethod.Post,
            $"api/v1/support/conversations/{conversationId}/close",
            token: accessToken, cancellationToken: cancellationToken);

    public async Task<IReadOnlyList<SupportMessage>> ListSupportMessagesAsync(
        string accessToken, Guid conversationId, CancellationToken cancellationToken = default) =>
        await SendAsync<List<SupportMessage>>(HttpMethod.Get,
            $"api/v1/support/conversations/{conversationId}/messages",
            token: accessToken, cancellationToken: cancellationToken);

    public Task<SupportMessage> SendSupportMessageAsync(
        string accessToken, Guid conversationId, string text,
        CancellationToken cancellationToken = default) =>
        SendAsync<SupportMessage>(HttpMethod.Post,
            $"api/v1/support/conversations/{conversationId}/messages",
            new SendSupportMessageRequest(text), accessToken, cancellationToken);

    /// <summary>
    /// A null body sends no content at all, not a JSON null. The agentSecret parameter comes after
    /// cancellationToken, so callers that set it must name it.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body = null,
        string? token = null,
        CancellationToken cancellationToken = default,
        string? agentSecret = null)
    {
        // The request and response are disposed when the method returns, which is after the body
        // has been read below.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        // Blank or whitespace tokens are treated as absent, so an empty access token produces an
        // unauthenticated request instead of an empty Bearer header.
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (!string.IsNullOrWhiteSpace(agentSecret))
            request.Headers.Add("X-Cymetor-WireGuard-Agent", agentSecret);

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // On a non-2xx status the whole body is read as text first, so it can serve as the error
        // message even when it is not JSON.
        if (!response.IsSuccessStatusCode)
        {
            string message = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Keys are tried in order and the first string-valued one wins: {"title":"Bad
                // Request","detail":"Plan not found"} yields "Plan not found" because detail
                // precedes title. A non-string value such as {"error":{...},"title":"X"} is
                // skipped, giving "X".
                try
                {
                    using JsonDocument document = JsonDocument.Parse(message);
                    foreach (string key in new[] { "error", "detail", "title" })
                    {
                        if (document.RootElement.TryGetProperty(key, out JsonElement value) &&
                            value.ValueKind == JsonValueKind.String)
                        {
                            message = value.GetString() ?? message;
                            break;
                        }
                    }
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException)
                {
                }
            }
            // An empty or whitespace body falls back to a fixed message with the numeric status,
            // such as 404 for NotFound. The status code is also attached to the exception so
            // callers can branch on it without parsing text.
            throw new HttpRequestException(
                string.IsNullOrWhiteSpace(message) ? $"Сервер вернул HTTP {(int)response.StatusCode}." : message,
                null,
                response.StatusCode);
        }

        // Callers that need no payload ask for object, and the reply body is never read; a fresh
        // placeholder object is returned and discarded by those callers.
        if (typeof(T) == typeof(object))
            return (T)new object();

        // A body that deserialises to null, such as the JSON literal null, becomes an
        // InvalidOperationException with a fixed message. A body that is empty or malformed throws
        // from the deserialiser instead.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new InvalidOperationException("Сервер вернул пустой ответ.");
    }
}
