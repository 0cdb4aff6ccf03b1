/*
 * Immutable record carrying the user, plan, provider kind and idempotency key for creating a
 * payment.
 */
namespace MiroTia.Payments;

public sealed record CreatePaymentRequest(string UserId, TariffPlan Plan, PaymentProviderKind Provider, string IdempotencyKey);
