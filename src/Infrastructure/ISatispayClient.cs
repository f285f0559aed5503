/*
 * Declares the Satispay API operations the plugin uses: creating payments and refunds, cancelling
 * payments, reading payment status, and exchanging an activation code for a key id.
 */
using System;
using System.Threading.Tasks;

namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    public interface ISatispayClient
    {
        Task<string> CreatePayment(
            Guid orderId,
            decimal amount,
            string callbackUrl,
            long? paymentTimeout = null);

        Task<string> GetKeyId(string activationCode);
        Task<string> CreateRefund(Guid orderId, string paymentId, decimal amount);
        Task CancelPayment(string paymentId);
        Task<SatispayPaymentStatus> GetPaymentStatus(string paymentId);

    }
}
