/*
 * Supplies the Satispay URLs, request paths and host that SatispayClient uses to address and sign
 * requests, plus redirect URLs.
 */
using System;

namespace Nop.Plugin.Payments.Satispay.Services
{
    public interface IUrlProvider
    {
        string GetPaymentRedirectUrl(string paymentId);
        string GetResourceUrl(string resource);
        string GetOrderCompleteRedirectUrl(Guid orderId);
        string GetResourcePath(string resource);
        string GetAuthenticationServiceHost();
    }
}
