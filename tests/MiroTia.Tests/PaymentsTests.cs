/*
 * Checks that the demo payment provider issues an invoice whose Id differs from its PaymentId,
 * expires in about fifteen minutes, and reports Pending. The same invoice can then be cancelled
 * but not refunded.
 */
using MiroTia.Payments;

namespace MiroTia.Tests;

public sealed class PaymentsTests
{
    [Fact]
    public async Task DemoPaymentProvider_issues_a_pending_invoice_that_can_be_cancelled_but_not_refunded()
    {
        IPaymentProvider provider = new DemoPaymentProvider();
        var plan = new TariffPlan("month", "Месяц", 299m, "RUB", TimeSpan.FromDays(30));

        var invoice = await provider.CreatePaymentAsync(new CreatePaymentRequest("user-1", plan, PaymentProviderKind.Demo, "key-1"));

        Assert.NotEqual(invoice.Id, invoice.PaymentId);
        // The lower bound is 14 minutes because some time passes between creating the invoice and
        // taking UtcNow here.
        Assert.InRange(invoice.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
        Assert.Equal(PaymentStatus.Pending, await provider.GetPaymentStatusAsync(invoice.PaymentId));
        Assert.True(await provider.CancelPaymentAsync(invoice.PaymentId));
        Assert.False(await provider.RefundPaymentAsync(invoice.PaymentId));
    }
}
