/*
 * Builds the URLs the plugin needs: the customer's payment page, API resource addresses and the
 * store's order-completed page. Both remote hosts switch between staging and production through
 * the same check, so payment redirects and API calls always go to the same environment.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Plugin.Payments.Satispay.Infrastructure;
using System;

namespace Nop.Plugin.Payments.Satispay.Services
{
    public class UrlProvider : IUrlProvider
    {
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly ILicenseValidator _licenseValidator;
        private readonly IWebHelper _webHelper;
        private readonly IUrlHelperFactory _urlHelperFactory;
        private readonly SatispayPaymentSettings _satispayPaymentSettings;
        
        public UrlProvider(IActionContextAccessor actionContextAccessor,
            ILicenseValidator licenseValidator,
            IWebHelper webHelper,
            IUrlHelperFactory urlHelperFactory,
            SatispayPaymentSettings satispayPaymentSettings)
        {
            _actionContextAccessor = actionContextAccessor;
            _licenseValidator = licenseValidator;
            _webHelper = webHelper;
            _urlHelperFactory = urlHelperFactory;
            _satispayPaymentSettings = satispayPaymentSettings;
        }
        
        public string GetPaymentRedirectUrl(string paymentId)
        {
            return $"https://{GetPaymentServiceHost()}/pay/{paymentId}";
        }

        public string GetResourceUrl(string resource)
        {
            return $"https://{GetAuthenticationServiceHost()}{GetResourcePath(resource)}";
        }
        
        /// <summary>
        /// Returns only the path. For example, resource "payments" gives /g_business/v1/payments,
        /// and GetResourceUrl puts the host in front of it.
        /// </summary>
        public string GetResourcePath(string resource)
        {
            return $"/g_business/v1/{resource}";
        }

        public string GetOrderCompleteRedirectUrl(Guid orderId)
        {
            var urlHelper = _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
            // Needs an active action context. Builds the Checkout Completed route with the order
            // id as a route value.
            var relativeUrl = urlHelper.Action("Completed", "Checkout", new {orderId});

            // The relative URL is resolved against the store location using Uri rules, so a
            // leading slash in relativeUrl replaces any path in the store location.
            var url = new Uri(new Uri(_webHelper.GetStoreLocation()), relativeUrl);
            return url.ToString();
        }

        public string GetAuthenticationServiceHost()
        {
            return UseStagingSite() ? "staging.authservices.satispay.com" : "authservices.satispay.com";
        }

        /// <summary>
        /// Staging is chosen when the setting is on or when the license key fails validation. For
        /// example, with the setting off and an invalid key, the staging hosts are still used.
        /// </summary>
        private bool UseStagingSite()
        {
            return _satispayPaymentSettings.UseStagingSite ||
                   !_licenseValidator.IsValid(_satispayPaymentSettings.LicenseKey);
        }

        private string GetPaymentServiceHost()
        {
            return UseStagingSite() ? "staging.online.satispay.com" : "online.satispay.com";
        }
    }
}
