/*
 * Implements the provider contract with fixed results and no external calls.
 */
namespace MiroTia.Payments;

public sealed class DemoPaymentProvider : IPaymentProvider
{
    public PaymentProviderKind Provider => PaymentProviderKind.Demo;

    /// <summary>
    /// Ignores the request; returns two independent random GUIDs as 32 hex digits, null, and an
    /// expiry 15 minutes from current UTC.
    /// </summary>
    public Task<Invoice> CreatePaymentAsync(CreatePaymentRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new Invoice(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), null, DateTimeOffset.UtcNow.AddMinutes(15)));

    /// <summary>
    /// Pending for any id, so a payment here never reaches a final state.
    /// </summary>
    public Task<PaymentStatus> GetPaymentStatusAsync(string paymentId, CancellationToken cancellationToken = default)
        => Task.FromResult(PaymentStatus.Pending);

    /// <summary>
    /// Reports success for any id.
    /// </summary>
    public Task<bool> CancelPaymentAsync(string paymentId, CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    /// <summary>
    /// Refunds always report failure.
    /// </summary>
    public Task<bool> RefundPaymentAsync(string paymentId, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
