/*
 * States a provider reports for a payment.
 */
namespace MiroTia.Payments;

public enum PaymentStatus
{
    Pending,
    Paid,
    Failed,
    Cancelled,
    Refunded
}
