/*
 * Holds the plugin's stored configuration: RSA keys and key id, license key, staging switch,
 * additional fee amount with its percentage flag, and an optional payment timeout.
 */
using Nop.Core.Configuration;

namespace Nop.Plugin.Payments.Satispay
{
    public class SatispayPaymentSettings : ISettings
    {
        #region Properties

        public string LicenseKey { get; set; }

        public bool UseStagingSite { get; set; }

        public bool AdditionalFeePercentage { get; set; }

        public decimal AdditionalFee { get; set; }

        public string PrivateKey { get; set; }

        public string PublicKey { get; set; }

        public string KeyId { get; set; }

        public long? PaymentTimeout { get; set; }

        #endregion
    }
}
