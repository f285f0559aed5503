/*
 * Maps four fixed URLs to actions of the PaymentSatispay controller: an admin configuration page,
 * plus public routes for payment info, a callback and order cancellation. The route names are the
 * handles other code uses to build these URLs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    public class RouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // Only this route sits under the Admin prefix. The other three are under Plugins.
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.Satispay.Configure",
                "Admin/PaymentSatispay/Configure",
                new { controller = "PaymentSatispay", action = "Configure" });
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.Satispay.PaymentInfo",
                "Plugins/PaymentSatispay/PaymentInfo",
                new { controller = "PaymentSatispay", action = "PaymentInfo" });
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.Satispay.Callback",
                "Plugins/PaymentSatispay/Callback",
                new { controller = "PaymentSatispay", action = "Callback" });
            endpointRouteBuilder.MapControllerRoute("Plugin.Payments.Satispay.CancelOrder",
                "Plugins/PaymentSatispay/CancelOrder",
                new { controller = "PaymentSatispay", action = "CancelOrder" });
        }

        /// <summary>
        /// Priority 0 keeps these routes in the default registration order among route providers.
        /// </summary>
        public int Priority => 0;
    }
}
