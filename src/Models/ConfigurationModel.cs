/*
 * Holds the values shown and posted by the plugin's admin configuration form. Most settings come
 * with a matching _OverrideForStore flag that is edited alongside the value. Each labeled field
 * takes its display text from a resource key under Plugins.Payments.Satispay.Fields.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Payments.Satispay.Models
{
    /// <summary>
    /// Represents plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        #region Properties

        public string SelectedTab { get; set; }

        /// <summary>
        /// Holds the store scope that the form is being edited for. It decides whether the
        /// _OverrideForStore flags apply.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.LicenseKey")]
        public string LicenseKey { get; set; }
        /// <summary>
        /// This follows the pattern of pairing each setting with a flag that records whether the
        /// value is set for that store only.
        /// </summary>
        public bool LicenseKey_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.UseStagingSite")]
        public bool UseStagingSite { get; set; }
        public bool UseStagingSite_OverrideForStore { get; set; }
        public bool UseStagingSiteEnabled { get; set; }

        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }
        
        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.KeyId")]
        public string KeyId { get; set; }
        public bool KeyId_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike its neighbours, this field has no per-store override flag.
        /// </summary>
        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.ActivationCode")]
        public string ActivationCode { get; set; }

        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.PrivateKey")]
        public string PrivateKey { get; set; }
        public bool PrivateKey_OverrideForStore { get; set; } 
        
        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.PublicKey")]
        public string PublicKey { get; set; }
        public bool PublicKey_OverrideForStore { get; set; } 

        [NopResourceDisplayName("Plugins.Payments.Satispay.Fields.PaymentTimeout")]
        public long? PaymentTimeout { get; set; } 
        public bool PaymentTimeout_OverrideForStore { get; set; }
        

        #endregion
    }
}
