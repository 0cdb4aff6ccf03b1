namespace MiroTia.Accounts;

// A user's request for a paid plan, reviewed by an Admin.
public sealed record SubscriptionRequest(
    Guid Id,
    Guid UserId,
    string UserEmail,
    string PlanId,
    string PlanName,
    decimal Price,
    string Currency,
    int DurationDays,
    string Status,
    DateTimeOffset RequestedAtUtc,
    Guid? ReviewedByAccountId,
    DateTimeOffset? ReviewedAtUtc,
    string? ReviewNote,
    int PublicUserId);

// A user's support chat, seen by the user and the staff.
public sealed record SupportConversation(
    Guid Id,
    Guid UserId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string Status,
    string? LastMessage,
    int PublicUserId);

// One message of a support chat.
public sealed record SupportMessage(
    long Id,
    Guid ConversationId,
    Guid UserId,
    Guid SenderId,
    string SenderRole,
    string Text,
    DateTimeOffset CreatedAtUtc,
    int PublicUserId);

// A message sent to a support chat.
public sealed record SendSupportMessageRequest(string Text);
