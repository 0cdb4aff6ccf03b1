/*
 * Contract for a payment backend: create an invoice from a request, then check status, cancel or
 * refund by payment id.
 */
namespace MiroTia.Payments;

public interface IPaymentProvider
{
    /// <summary>
    /// Identifies which backend kind this implementation serves.
    /// </summary>
    PaymentProviderKind Provider { get; }
    Task<Invoice> CreatePaymentAsync(CreatePaymentRequest request, CancellationToken cancellationToken = default);
    Task<PaymentStatus> GetPaymentStatusAsync(string paymentId, CancellationToken cancellationToken = default);
    Task<bool> CancelPaymentAsync(string paymentId, CancellationToken cancellationToken = default);
    Task<bool> RefundPaymentAsync(string paymentId, CancellationToken cancellationToken = default);
}
