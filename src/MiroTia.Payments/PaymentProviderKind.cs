/*
 * Backend kinds that requests and providers name.
 */
namespace MiroTia.Payments;

public enum PaymentProviderKind
{
    SbP,
    BankCard,
    Cryptocurrency,
    GooglePlay,
    AppleAppStore,
    Demo
}
