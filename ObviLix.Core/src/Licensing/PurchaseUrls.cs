/*
 * Holds the Stripe payment link as a compile-time constant for purchases.
 */
namespace ObviLix.Core.Licensing;

public static class PurchaseUrls
{
    public const string StripePaymentLink = "https://buy.stripe.com/PAYMENT_LINK_ID";
}
