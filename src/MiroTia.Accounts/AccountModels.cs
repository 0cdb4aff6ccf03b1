/*
 * Declares immutable positional records for account profiles, sign-in responses and VPN or
 * WireGuard connection data, holding values only.
 */
namespace MiroTia.Accounts;

/// <summary>
/// A profile built from just Id, Email, Role and CreatedAtUtc gets zero balance, "Free" level, no
/// expiry, unverified flags, AvatarId 1 and PublicId 0.
/// </summary>
public sealed record AccountProfile(Guid Id, string Email, string Role, DateTimeOffset CreatedAtUtc, decimal Balance = 0, string SubscriptionLevel = "Free", DateTimeOffset? SubscriptionExpiresAtUtc = null, bool EmailVerified = false, bool PhoneVerified = false, string? PhoneNumber = null, int AvatarId = 1, int PublicId = 0, bool TelegramVerified = false);
public sealed record AccountAuthResponse(string AccessToken, DateTimeOffset ExpiresAtUtc, AccountProfile Profile, bool VerificationEmailSent = false, string? VerificationMethod = null);
public sealed record VpnServerProfile(string ServerId, string Profile, DateTimeOffset ExpiresAtUtc);
public sealed record WireGuardPeerRequest(string DeviceId, string ClientPublicKey);
public sealed record WireGuardPeerProfile(string ServerId, string ServerAddress, int ServerPort, string ClientAddress, string ServerPublicKey, DateTimeOffset ExpiresAtUtc);
