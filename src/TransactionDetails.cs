/*
 * Result of ending a transaction: the paid flag and the local order id.
 */
namespace Nop.Plugin.Payments.Satispay
{
    public class TransactionDetails
    {
        public bool Paid { get; set; }

        public int OrderId { get; set; }
    }
}
