/*
 * Serves the admin settings page for the Satispay payment plugin, plus the callback and cancel
 * endpoints. The GET Configure loads settings for the active store scope into a model. The POST
 * Configure validates the form, applies the license rule and saves each field per store.
 * GenerateKeys and GetKeyId change the model, with a fresh RSA pair or with a key id fetched using
 * an activation code, and then go through the POST Configure so the same validation and saving
 * apply. Callback hands a payment id to the payment processor to finish the transaction.
 */
using System.Threading.Tasks;
using Nop.Core;
using Nop.Plugin.Payments.Satispay.Infrastructure;
using Nop.Plugin.Payments.Satispay.Models;
using Nop.Plugin.Payments.Satispay.Services;
using Nop.Plugin.Payments.Satispay.Validators;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;

namespace Nop.Plugin.Payments.Satispay.Controllers
{
    public class PaymentSatispayController : BasePaymentController
    {
        private readonly ISettingService _settingService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        /// <summary>
        /// Decides whether the staging switch may be turned off; both Configure actions apply the
        /// same rule with it.
        /// </summary>
        private readonly ILicenseValidator _licenseValidator;
        private readonly INotificationService _notificationService;
        private readonly IUrlHelperFactory _urlHelperFactory;
        /// <summary>
        /// The key service and the Satispay client back GenerateKeys and GetKeyId respectively.
        /// </summary>
        private readonly IRsaKeyService _rsaKeyService;
        private readonly ISatispayClient _satispayClient;

        public PaymentSatispayController(
            ISettingService settingService,
            ILogger logger,
            ILocalizationService localizationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            ILicenseValidator licenseValidator,
            IOrderService orderService,
            IPaymentPluginManager paymentPluginManager,
            INotificationService notificationService,
            IUrlHelperFactory urlHelperFactory,
            IRsaKeyService rsaKeyService,
            ISatispayClient satispayClient)
        {
            _settingService = settingService;
            _logger = logger;
            _localizationService = localizationService;
            _workContext = workContext;
            _licenseValidator = licenseValidator;
            _orderService = orderService;
            _paymentPluginManager = paymentPluginManager;
            _notificationService = notificationService;
            _urlHelperFactory = urlHelperFactory;
            _rsaKeyService = rsaKeyService;
            _satispayClient = satispayClient;
            _storeContext = storeContext;
        }

        [HttpGet]
        [AuthorizeAdmin]
        [Area(AreaNames.Admin)]
        public async Task<IActionResult> Configure()
        {
            // Scope 0 means all stores; a positive value is one store, whose settings may override
            // the shared ones.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var satispayPaymentSettings = await _settingService.LoadSettingAsync<SatispayPaymentSettings>(storeScope);

            var model = new ConfigurationModel
            {
                SelectedTab = "tab-basic",
                LicenseKey = satispayPaymentSettings.LicenseKey
            };

            // Without a valid license the staging site is forced on and the checkbox is disabled,
            // whatever is stored. With a valid license the stored value is shown and can be
            // changed.
            if (_licenseValidator.IsValid(satispayPaymentSettings.LicenseKey))
            {
                model.UseStagingSite = satispayPaymentSettings.UseStagingSite;
                model.UseStagingSiteEnabled = true;
            }
            else
            {
                model.UseStagingSite = true;
                model.UseStagingSiteEnabled = false;
            }

            model.AdditionalFee = satispayPaymentSettings.AdditionalFee;
            model.AdditionalFeePercentage = satispayPaymentSettings.AdditionalFeePercentage;
            model.KeyId = satispayPaymentSettings.KeyId;
            model.PaymentTimeout = satispayPaymentSettings.PaymentTimeout;
            model.PrivateKey = satispayPaymentSettings.PrivateKey;
            model.PublicKey = satispayPaymentSettings.PublicKey;

            model.ActiveStoreScopeConfiguration = storeScope;
            // Override flags matter only when editing one store; for scope 0 they keep their
            // defaults.
            if (storeScope > 0)
            {
                model.LicenseKey_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.LicenseKey, storeScope);
                model.UseStagingSite_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.UseStagingSite, storeScope);
                model.AdditionalFee_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.AdditionalFeePercentage, storeScope);
                model.KeyId_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.KeyId, storeScope);
                model.PaymentTimeout_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.PaymentTimeout, storeScope);
                model.PrivateKey_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.PrivateKey, storeScope);
                model.PublicKey_OverrideForStore =
                    await _settingService.SettingExistsAsync(satispayPaymentSettings,
                        x => x.PublicKey, storeScope);
            }

            return View("~/Plugins/Payments.Satispay/Views/Configure.cshtml", model);
        }

        [HttpPost]
        [AuthorizeAdmin]
        [Area(AreaNames.Admin)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // A model that fails binding or attribute validation is answered by the GET action,
            // which rebuilds the page from stored settings rather than from the submitted values.
            if (!ModelState.IsValid)
                return await Configure();

            // Keeps the tab the admin was on, read from a posted form field, so the page reopens
            // there.
            model.SelectedTab = Request.Form["selected-tab-name"];

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var satispayPaymentSettings = await _settingService.LoadSettingAsync<SatispayPaymentSettings>(storeScope);

            // LicenseKey and UseStagingSite are set on the settings object here, before
            // validation, but they reach storage only if the model is still valid below.
            satispayPaymentSettings.LicenseKey = model.LicenseKey;

            // Same license rule as the GET action: with no valid key, staging is stored as true
            // even if the form said false.
            if (_licenseValidator.IsValid(satispayPaymentSettings.LicenseKey))
            {
                satispayPaymentSettings.UseStagingSite = model.UseStagingSite;
                model.UseStagingSiteEnabled = true;
            }
            else
            {
                satispayPaymentSettings.UseStagingSite = true;
                model.UseStagingSiteEnabled = false;
            }

            // Runs after the license step; its errors join earlier ModelState errors, keyed by
            // property name so each error attaches to its field.
            var validator = new ConfigurationValidator(_localizationService);

            var validationResult = validator.Validate(model);

            foreach (var error in validationResult.Errors)
                ModelState.AddModelError(error.PropertyName, error.ErrorMessage);

            if (ModelState.IsValid)
            {
                satispayPaymentSettings.AdditionalFee = model.AdditionalFee;
                satispayPaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
                satispayPaymentSettings.KeyId = model.KeyId;
                satispayPaymentSettings.PaymentTimeout = model.PaymentTimeout;
                satispayPaymentSettings.PrivateKey = model.PrivateKey;
                satispayPaymentSettings.PublicKey = model.PublicKey;

                // Passing false stops each save from clearing the settings cache; the single
                // ClearCacheAsync after all eight saves clears it once.
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.LicenseKey, model.LicenseKey_OverrideForStore, storeScope, false);
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.UseStagingSite, model.UseStagingSite_OverrideForStore, storeScope, false);
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.KeyId, model.KeyId_OverrideForStore, storeScope, false);
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.PaymentTimeout, model.PaymentTimeout_OverrideForStore, storeScope, false);
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.PrivateKey, model.PrivateKey_OverrideForStore, storeScope, false);
                await _settingService.SaveSettingOverridablePerStoreAsync(satispayPaymentSettings, x => x.PublicKey, model.PublicKey_OverrideForStore, storeScope, false);

                await _settingService.ClearCacheAsync();

                var message = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
                _notificationService.SuccessNotification(message, true);
            }

            // The submitted model is returned whether or not it was saved, so on failed validation
            // the admin's input stays on screen with the errors.
            return View("~/Plugins/Payments.Satispay/Views/Configure.cshtml", model);
        }

        [HttpPost]
        [AuthorizeAdmin]
        [Area(AreaNames.Admin)]
        public Task<IActionResult> GenerateKeys(ConfigurationModel model)
        {
            // The new pair replaces any keys the form held. Routing through the POST Configure
            // validates the form and, if it is valid, saves the keys at once.
            var keyPair = _rsaKeyService.GenerateKeyPair();

            model.PrivateKey = keyPair.Private;
            model.PublicKey = keyPair.Public;

            return Configure(model);
        }

        [HttpPost]
        [AuthorizeAdmin]
        [Area(AreaNames.Admin)]
        public async Task<IActionResult> GetKeyId(ConfigurationModel model)
        {
            // Validates and, when valid, saves the submitted form before Satispay is called; the
            // view this returns is discarded.
            await Configure(model);

            // Trim removes spaces around the pasted activation code, and a null code throws here.
            // The returned key id goes on the model and is saved by the second Configure call. A
            // failed request throws out of this action.
            model.KeyId = await _satispayClient.GetKeyId(model.ActivationCode.Trim());

            return await Configure(model);
        }

        public async Task<IActionResult> Callback(string paymentId)
        {
            // The plugin must be a SatispayPaymentProcessor that is both active and installed;
            // otherwise the request ends with NopException.
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync("Payments.Satispay");
            if (!(paymentMethod is SatispayPaymentProcessor processor) ||
                !_paymentPluginManager.IsPluginActive(processor) ||
                !(processor.PluginDescriptor.Installed))
                throw new NopException("Satispay module cannot be loaded");

            // EndTransaction receives the payment id; its result reports Paid and the OrderId used
            // in the log message.
            var result = await processor.EndTransaction(paymentId);
            // Both branches return an empty body. Only an unpaid result leaves a trace: an error
            // log entry naming the order number.
            if (result.Paid)
            {
                return Content("");
            }

            var errorStr = $"Satispay ERROR for order #{result.OrderId}";
            await _logger.ErrorAsync(errorStr);

            return Content("");
        }

        public IActionResult CancelOrder(IFormCollection form)
        {
            // The posted form is not read; the customer is redirected to the home page route.
            return RedirectToRoute("HomePage");
        }
    }
}
