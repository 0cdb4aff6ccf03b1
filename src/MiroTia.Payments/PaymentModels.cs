/*
 * Immutable payment data records that link to each other by string Id fields, such as
 * Payment.UserId and Invoice.PaymentId, rather than by object references.
 */
using System;

namespace MiroTia.Payments;

public sealed record PaymentProvider(string Id, PaymentProviderKind Kind, string DisplayName, bool IsEnabled, bool IsDemo);
public sealed record User(string Id, string Email);
public sealed record TariffPlan(string Id, string Name, decimal Price, string Currency, TimeSpan Duration);
public sealed record Subscription(string Id, string UserId, string TariffPlanId, DateTimeOffset StartsAt, DateTimeOffset EndsAt, bool AutoRenew);
/// <summary>
/// Being a record, Payment uses value equality, so two instances with identical fields compare
/// equal.
/// </summary>
public sealed record Payment(string Id, string UserId, decimal Amount, string Currency, PaymentStatus Status, PaymentProviderKind Provider, string IdempotencyKey, DateTimeOffset CreatedAt);
public sealed record Invoice(string Id, string PaymentId, Uri CheckoutUri, DateTimeOffset ExpiresAt);
