using System;

namespace MiroTia.Accounts;

// WireGuard operation pushed to the server agent.
public sealed record WireGuardAgentCommand(
    Guid Id,
    string Operation,
    string ClientPublicKey,
    string ClientAddress,
    Guid AccountId);

// Existing peer state.
public sealed record WireGuardAgentPeer(Guid AccountId, string ClientAddress);

// Acknowledgement back from the server for a command.
public sealed record WireGuardAgentAck(Guid CommandId, bool Success, string Error = null);

// Admin action: set an account's role.
public sealed record SetAccountRoleRequest(string Role);

// Admin action: grant an account's subscription by plan.
public sealed record CreateSubscriptionRequest(string PlanId);

// A Telegram payment link with its expiry time.
public sealed record TelegramPaymentLink(string Url, DateTimeOffset ExpiresAtUtc);

// Admin action: decide on a payment, with an optional note.
public sealed record ReviewSubscriptionRequest(string Decision, string Note = null);
