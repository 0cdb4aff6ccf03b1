/*
 * Declares immutable positional records for accounts, subscription requests and support
 * conversations; being records, two instances with equal field values compare equal.
 */
using System;

namespace MiroTia.UseCases.Accounts;

/// <summary>
/// Carries both a Guid Id and an int PublicId, and SubscriptionExpiresAtUtc is nullable, so readers
/// must handle a missing expiry.
/// </summary>
public sealed record AccountView(
    Guid Id,
    string Email,
    string Role,
    DateTimeOffset CreatedAtUtc,
    decimal Balance,
    string SubscriptionLevel,
    DateTimeOffset? SubscriptionExpiresAtUtc,
    bool EmailVerified,
    bool PhoneVerified,
    string PhoneNumber,
    int AvatarId,
    int PublicId);

/// <summary>
/// ReviewedByAccountId and ReviewedAtUtc are nullable and may hold no value.
/// </summary>
public sealed record SubscriptionRequestView(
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
    string ReviewNote,
    int PublicUserId);

public sealed record SupportConversationView(
    Guid Id,
    Guid UserId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string Status,
    string LastMessage,
    int PublicUserId);
