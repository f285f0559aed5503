/*
 * Renders the Satispay payment-information view from a fixed plugin path. Store, order, payment
 * and address services arrive through the constructor and are kept in read-only fields. Invoke
 * builds no model, so the view works only with what it loads itself.
 */
using Nop.Core;
using Nop.Plugin.Payments.Satispay.Models;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Components;
using Microsoft.AspNetCore.Mvc;

namespace Nop.Plugin.Payments.Satispay.Components
{
    [ViewComponent(Name = "PaymentSatispay")]
    public class PaymentSatispayViewComponent : NopViewComponent
    {
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IOrderService _orderService;
        private readonly IPaymentService _paymentService;
        private readonly IAddressService _addressService;

        public PaymentSatispayViewComponent(IWorkContext workContext,
            IStoreContext storeContext,
            IOrderService orderService,
            IPaymentService paymentService,
            IAddressService addressService)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _orderService = orderService;
            _paymentService = paymentService;
            _addressService = addressService;
        }

        /// <summary>
        /// Passes no model, so PaymentInfo.cshtml receives a null Model and must not read it.
        /// </summary>
        public IViewComponentResult Invoke()
        {
            return View("~/Plugins/Payments.Satispay/Views/PaymentInfo.cshtml");
        }
    }
}
