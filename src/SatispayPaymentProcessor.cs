/*
 * Connects checkout to Satispay as a redirection payment method. After an order is placed,
 * PostProcessPaymentAsync creates a remote payment, stores its id in the order's
 * AuthorizationTransactionId and redirects the customer to the Satispay payment page. That stored
 * id is reused later by RefundAsync and by the order-cancellation handler. EndTransaction reads
 * the remote status for a payment id and, when the payment is paid, marks the matching order paid.
 * Capture, void and recurring operations return errors and do nothing.
 */
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Plugin.Payments.Satispay.Infrastructure;
using Nop.Plugin.Payments.Satispay.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Stores;
using Nop.Services.Events;
using Nop.Services.Stores;

namespace Nop.Plugin.Payments.Satispay
{
    /// <summary>
    /// Implementing IConsumer&lt;OrderCancelledEvent&gt; makes HandleEventAsync run whenever an
    /// order is cancelled, besides serving as the payment method.
    /// </summary>
    public class SatispayPaymentProcessor : BasePlugin, IPaymentMethod, IConsumer<OrderCancelledEvent>
    {
        #region Constants

        /// <summary>
        /// HandleEventAsync compares this with order.PaymentMethodSystemName, so only orders paid
        /// through this plugin are cancelled remotely.
        /// </summary>
        public const string SystemName = "Payments.Satispay";

        #endregion

        #region Fields

        /// <summary>
        /// Supplies the payment timeout sent with each new payment and the additional fee values
        /// used by GetAdditionalHandlingFeeAsync.
        /// </summary>
        private readonly SatispayPaymentSettings _satispayPaymentSettings;
        private readonly ISettingService _settingService;
        private readonly IOrderService _orderService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IPaymentService _paymentService;
        private readonly ILocalizationService _localizationService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IUrlProvider _urlProvider;
        private readonly ISatispayClient _satispayClient;

        #endregion

        #region Ctor

        public SatispayPaymentProcessor(SatispayPaymentSettings satispayPaymentSettings,
            ISettingService settingService,
            IOrderService orderService,
            IOrderProcessingService orderProcessingService,
            IPaymentService paymentService,
            ILocalizationService localizationService,
            IStoreContext storeContext,
            IStoreService storeService,
            IWebHelper webHelper,
            IHttpContextAccessor httpContextAccessor,
            ISatispayClient satispayClient,
            IUrlProvider urlProvider)
        {
            _satispayPaymentSettings = satispayPaymentSettings;
            _settingService = settingService;
            _orderService = orderService;
            _orderProcessingService = orderProcessingService;
            _paymentService = paymentService;
            _localizationService = localizationService;
            _storeContext = storeContext;
            _storeService = storeService;
            _webHelper = webHelper;
            _httpContextAccessor = httpContextAccessor;
            _satispayClient = satispayClient;
            _urlProvider = urlProvider;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Looks up the remote status of paymentId. Paid is copied as is. OrderId stays 0 unless
        /// the payment is paid and carries a non-empty order GUID.
        /// </summary>
        public async Task<TransactionDetails> EndTransaction(string paymentId)
        {
            // .Result blocks until the client answers, and a client failure surfaces here wrapped
            // in an AggregateException.
            var paymentStatus = _satispayClient.GetPaymentStatus(paymentId).Result;
            var transactionDetails = new TransactionDetails
            {
                Paid = paymentStatus.Paid
            };

            // Both checks are needed: an unpaid status or an empty GUID leaves every order
            // untouched.
            if (paymentStatus.Paid && paymentStatus.OrderGuid != Guid.Empty)
            {
                var order = await _orderService.GetOrderByGuidAsync(paymentStatus.OrderGuid);
                transactionDetails.OrderId = order.Id;
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = "Satispay processed",
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                await _orderService.UpdateOrderAsync(order);

                // Because of this guard, a repeated call for an order that is already paid still
                // adds a note but does not mark the order paid a second time.
                if (_orderProcessingService.CanMarkOrderAsPaid(order))
                    await _orderProcessingService.MarkOrderAsPaidAsync(order);
            }

            return transactionDetails;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Nothing is charged here. The order starts Pending, and in this class it is marked
            // paid only through EndTransaction.
            var result = new ProcessPaymentResult {NewPaymentStatus = PaymentStatus.Pending};
            return Task.FromResult(result);
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            var currentStore = await _storeContext.GetCurrentStoreAsync();
            // The callback host comes from the current store's configured Url, not from the
            // incoming request.
            var callbackUrl = await GetCallbackUrl(currentStore.Id);

            var order = postProcessPaymentRequest.Order;
            // The payment is keyed by the order GUID, which EndTransaction later uses to find the
            // order again. A null PaymentTimeout setting is passed through unchanged.
            var paymentId = _satispayClient.CreatePayment(order.OrderGuid, order.OrderTotal, callbackUrl, _satispayPaymentSettings.PaymentTimeout).Result;
            // RefundAsync and HandleEventAsync send this stored id back to the client.
            order.AuthorizationTransactionId = paymentId;
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                CreatedOnUtc = DateTime.UtcNow,
                Note = $"Satispay payment id <{order.AuthorizationTransactionId}> created"
            });

            // Persists the payment id before the redirect is set up.
            await _orderService.UpdateOrderAsync(order);

            var redirectUrl = _urlProvider.GetPaymentRedirectUrl(paymentId);
            // This matches PaymentMethodType being Redirection: the customer leaves the store for
            // the remote payment page.
            _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
        }

        /// <summary>
        /// Gets additional handling fee
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <returns>Additional handling fee</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            // AdditionalFeePercentage decides whether AdditionalFee is treated as a fixed amount
            // or as a percentage.
            return await _paymentService.CalculateAdditionalFeeAsync(cart,
                _satispayPaymentSettings.AdditionalFee, _satispayPaymentSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Captures payment
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request</param>
        /// <returns>Capture payment result</returns>
        public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            // Consistent with SupportCapture being false.
            var result = new CapturePaymentResult {Errors = new[] {"Capture method not supported"}};
            return Task.FromResult(result);
        }

        /// <summary>
        /// Refunds a payment
        /// </summary>
        /// <param name="refundPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            var order = refundPaymentRequest.Order;
            try
            {
                // The refund is created against the payment id stored during post-processing. Any
                // failure, including one wrapped by .Result, jumps to the catch block, so no
                // success note is written.
                var refundId = _satispayClient.CreateRefund(order.OrderGuid, order.AuthorizationTransactionId,
                    refundPaymentRequest.AmountToRefund).Result;
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    CreatedOnUtc = DateTime.UtcNow,
                    Note =
                        $"Satispay payment <{order.AuthorizationTransactionId}> refunded by {refundPaymentRequest.AmountToRefund} with refund id {refundId}",
                });

                // A request flagged IsPartialRefund yields PartiallyRefunded; otherwise the result
                // is Refunded. Partial refunds are possible because SupportPartiallyRefund is
                // true.
                result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund
                    ? PaymentStatus.PartiallyRefunded
                    : PaymentStatus.Refunded;
            }
            catch (Exception e)
            {
                // The same text is saved as an order note and returned as an error, so an
                // administrator sees it in both places.
                var error = $"Unable to refund payment <{order.AuthorizationTransactionId}>: {e.Message}";
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    CreatedOnUtc = DateTime.UtcNow,
                    Note = error
                });

                result.Errors.Add(error);
            }

            // Runs after success and after failure alike.
            await _orderService.UpdateOrderAsync(order);

            return result;
        }

        /// <summary>
        /// Voids a payment
        /// </summary>
        /// <param name="voidPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult {Errors = new[] {"Void method not supported"}};
            return Task.FromResult(result);
        }

        /// <summary>
        /// Process recurring payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var errors = new[] {"Recurring payment not supported"};
            var result = new ProcessPaymentResult {Errors = errors};
            return Task.FromResult(result);
        }

        #region Helper

        /// <summary>
        /// Keeps only the scheme and authority of the store's Url, so any path in that Url is
        /// dropped. store.Url must be an absolute URI, or the Uri constructor throws.
        /// </summary>
        private async Task<string> GetCallbackUrl(int storeId)
        {
            var store = await _storeService.GetStoreByIdAsync(storeId);
            var uri = new Uri(store.Url);
            var scheme = uri.Scheme;
            var authority = uri.Authority;

            // The {uuid} part is appended outside the interpolated string so that its braces stay
            // literal text; it is not filled in here.
            var callbackUrl = $"{scheme}://{authority}/Plugins/PaymentSatispay/Callback?paymentId=" + "{uuid}";
            return callbackUrl;
        }

        #endregion

        /// <summary>
        /// Cancels a recurring payment
        /// </summary>
        /// <param name="cancelPaymentRequest">Request</param>
        /// <returns>Result</returns>
        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var errors = new[] {"Cancel recurring payment not supported"};
            var result = new CancelRecurringPaymentResult {Errors = errors};
            return Task.FromResult(result);
        }

        /// <summary>
        /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
        /// </summary>
        /// <param name="order">Order</param>
        /// <returns>Result</returns>
        public Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // Re-posting is allowed only once at least one minute has passed since the order was
            // created. For example, an order created 30 seconds ago returns false, and one created
            // 90 seconds ago returns true.
            return Task.FromResult((DateTime.UtcNow - order.CreatedOnUtc).TotalMinutes >= 1);
        }

        /// <summary>
        /// Validate payment form
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>List of validating errors</returns>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            // There are no form fields to check, so the error list is always empty.
            return Task.FromResult((IList<string>) new List<string>());
        }

        /// <summary>
        /// Get payment information
        /// </summary>
        /// <param name="form">The parsed form values</param>
        /// <returns>Payment info holder</returns>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            // Returns an empty request because the plugin collects no payment details at checkout.
            return Task.FromResult(new ProcessPaymentRequest());
        }

        /// <summary>
        /// Gets a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shoping cart</param>
        /// <returns>true - hide; false - display.</returns>
        public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // The path is appended with no slash of its own, so it relies on the store location
            // ending with one.
            return $"{_webHelper.GetStoreLocation()}Admin/PaymentSatispay/Configure";
        }

        /// <summary>
        /// Gets a name of a view component for displaying plugin in public store ("payment info" checkout step)
        /// </summary>
        /// <returns>View component name</returns>
        public string GetPublicViewComponentName()
        {
            return "PaymentSatispay";
        }

        /// <summary>
        /// Gets payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        /// <remarks>
        /// return description of this payment method to be display on "payment method" checkout step. good practice is to make it localizable
        /// for example, for a redirection payment method, description may be like this: "You will be redirected to Satispay site to complete the payment"
        /// </remarks>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            // InstallAsync creates this resource and UninstallAsync removes it, so the key must
            // match in all three places.
            return await _localizationService.GetResourceAsync("Plugins.Payments.Satispay.PaymentMethodDescription");
        }

        /// <summary>
        /// Install the plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            //settings
            var settings = new SatispayPaymentSettings
            {
                UseStagingSite = true,
            };
            // Only UseStagingSite is set. A fresh install therefore targets the staging hosts, and
            // every other setting starts at its default, with PaymentTimeout null.
            await _settingService.SaveSettingAsync(settings);

            //locales
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Description",
                "This plugin allows paying with Satispay");
            // Each key added here has a matching delete in UninstallAsync, so a new key must be
            // added to both lists.
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.RedirectionTip",
                "You will be redirected to the Satispay payment page to complete the order.");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.LicenseKey",
                "License keys");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.LicenseKey.Hint", "Enter your license keys, each on a different line");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.UseStagingSite", "Use Staging Site");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.UseStagingSite.Hint",
                "Check to enable Staging Site (testing environment).");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.AdditionalFee",
                "Additional fee");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.AdditionalFee.Hint",
                "Enter additional fee to charge your customers.");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.AdditionalFeePercentage", "Additional fee. Use percentage");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.AdditionalFeePercentage.Hint",
                "Determines whether to apply a percentage additional fee to the order total. If not enabled, a fixed value is used.");
            
            // Plugins.Payments.Satispay.Fields.PaymentTimeout
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.PaymentTimeout", "Payment expiration timeout (minutes)");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.PaymentTimeout.Hint",
                "Must be a positive number. The time is expressed as minutes. When this amount of time elapses, the payment fails with EXPIRED as state detail.");
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.PaymentTimeout.RangeValidation",
                "Must be a positive number");
            
            
            // Read by GetPaymentMethodDescriptionAsync and by the PaymentMethodDescription
            // property.
            await _localizationService.AddOrUpdateLocaleResourceAsync(
                "Plugins.Payments.Satispay.PaymentMethodDescription",
                "You will be redirected to Satispay to complete your payment.");

            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.KeyId", "Key Id");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.KeyId.Hint", "Paste here your Satispay Key Id or use the 'Get Key Id' button to generate one using your Activation Code and your Key pairs.");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.ActivationCode", "Activation Code");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.ActivationCode.Hint", "Paste here the Activation Code you got from Satispay and press the 'Get Key Id' button to generate a Key Id with your Key pairs. You don't need this if you already have a Key Id.");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PrivateKey", "RSA Private Key");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PrivateKey.Hint", "Paste here your RSA Private Key, or press the 'Generate New Key Pair' button to re-generate a random key pair.");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PublicKey", "RSA Public Key");
            await _localizationService.AddOrUpdateLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PublicKey.Hint", "Paste here your RSA Public Key, or press the 'Generate New Key Pair' button to re-generate a random key pair.");
            
            // The base install runs only after the settings and resources are in place.
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            //settings
            await _settingService.DeleteSettingAsync<SatispayPaymentSettings>();

            //locales
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Description");
            // These keys mirror those added in InstallAsync; a key left out here stays in the
            // database after uninstall.
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.RedirectionTip");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.LicenseKey");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.LicenseKey.Hint");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.UseStagingSite");
            await _localizationService.DeleteLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.UseStagingSite.Hint");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.AdditionalFee");
            await _localizationService.DeleteLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.AdditionalFee.Hint");
            await _localizationService.DeleteLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.AdditionalFeePercentage");
            await _localizationService.DeleteLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.AdditionalFeePercentage.Hint");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PaymentTimeout");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PaymentTimeout.Hint");
            await _localizationService.DeleteLocaleResourceAsync(
                "Plugins.Payments.Satispay.Fields.PaymentTimeout.RangeValidation");
            
            await _localizationService.DeleteLocaleResourceAsync(
                "Plugins.Payments.Satispay.PaymentMethodDescription");
            
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.KeyId");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.KeyId.Hint");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.ActivationCode");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.ActivationCode.Hint");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PrivateKey");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PrivateKey.Hint");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PublicKey");
            await _localizationService.DeleteLocaleResourceAsync("Plugins.Payments.Satispay.Fields.PublicKey.Hint");
            
            await base.UninstallAsync();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether capture is supported
        /// </summary>
        public bool SupportCapture => false;

        /// <summary>
        /// Gets a value indicating whether partial refund is supported
        /// </summary>
        public bool SupportPartiallyRefund => true;

        /// <summary>
        /// Gets a value indicating whether refund is supported
        /// </summary>
        public bool SupportRefund => true;

        /// <summary>
        /// Gets a value indicating whether void is supported
        /// </summary>
        public bool SupportVoid => false;

        /// <summary>
        /// Gets a recurring payment type of payment method
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.Manual;

        /// <summary>
        /// Gets a payment method type
        /// </summary>
        public PaymentMethodType PaymentMethodType => PaymentMethodType.Redirection;

        /// <summary>
        /// Gets a value indicating whether we should display a payment information page for this plugin
        /// </summary>
        public bool SkipPaymentInfo => false;

        /// <summary>
        /// Gets a payment method description that will be displayed on checkout pages in the public store
        /// </summary>
        public string PaymentMethodDescription => _localizationService.GetResourceAsync("Plugins.Payments.Satispay.PaymentMethodDescription").Result;

        #endregion

        /// <summary>
        /// Acts only on this plugin's orders that are still Pending; an order that is already paid
        /// keeps its remote payment when cancelled.
        /// </summary>
        public async Task HandleEventAsync(OrderCancelledEvent eventMessage)
        {
            var order = eventMessage.Order;
            if (order.PaymentMethodSystemName == SystemName && order.PaymentStatus == PaymentStatus.Pending)
            {
                try
                {
                    // Wait blocks until the client finishes. A failure skips the success note and
                    // is recorded as an error note instead of being rethrown, so the order
                    // cancellation itself still goes ahead.
                    _satispayClient.CancelPayment(order.AuthorizationTransactionId).Wait();
                    await _orderService.InsertOrderNoteAsync(new OrderNote()
                    {
                        OrderId = order.Id,
                        CreatedOnUtc = DateTime.UtcNow,
                        Note = $"Satispay payment <{order.AuthorizationTransactionId}> canceled"
                    });
                }
                catch (Exception ex)
                {
                    await _orderService.InsertOrderNoteAsync(new OrderNote()
                    {
                        OrderId = order.Id,
                        CreatedOnUtc = DateTime.UtcNow,
                        Note =
                            $"Error while canceling Satispay payment <{order.AuthorizationTransactionId}>: {ex.Message}"
                    });
                }

                // Saved whether or not the remote cancellation succeeded.
                await _orderService.UpdateOrderAsync(order);
            }
        }
    }
}
