// Stand-in for the store platform's own pages in the plugin's jobs: checkout, order page, admin refund,
// cancel and uninstall. Plain HTML, a few lines each.
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Events;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Web;

public record CheckoutModel(List<ShoppingCartItem> Cart, string Description = null, decimal Fee = 0, string ComponentName = null);

public class HomeController : Controller
{
    public IActionResult Index() => Content("<h1>Store</h1><a href=\"/Checkout\">Checkout</a> " +
        "<a href=\"/Admin/PaymentSatispay/Configure\">Configure Satispay</a>", "text/html");
}

public class CheckoutController(IPaymentPluginManager pluginManager, PluginInfo plugin, OrderStore orders) : Controller
{
    private async Task<IPaymentMethod> Method() => await pluginManager.LoadPluginBySystemNameAsync(plugin.Descriptor.SystemName);

    [HttpGet("Checkout")]
    public IActionResult Index() => View("~/Views/Checkout.cshtml", new CheckoutModel(new List<ShoppingCartItem>()));

    /// <summary>Shows the posted cart with the payment method's description, fee and payment info.</summary>
    [HttpPost("Checkout")]
    public async Task<IActionResult> Index(List<ShoppingCartItem> cart)
    {
        var method = await Method();
        return View("~/Views/Checkout.cshtml", new CheckoutModel(cart, await method.GetPaymentMethodDescriptionAsync(),
            await method.GetAdditionalHandlingFeeAsync(cart), method.GetPublicViewComponentName()));
    }

    /// <summary>Places the order, then lets the payment method's redirect stand.</summary>
    [HttpPost("Checkout/Confirm")]
    public async Task<IActionResult> Confirm(List<ShoppingCartItem> cart)
    {
        var method = await Method();
        var result = await method.ProcessPaymentAsync(new ProcessPaymentRequest());
        if (result.Errors.Any())
            return Content(string.Join("\n", result.Errors));
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(),
            CreatedOnUtc = DateTime.UtcNow,
            PaymentMethodSystemName = plugin.Descriptor.SystemName,
            PaymentStatus = result.NewPaymentStatus,
            OrderTotal = cart.Sum(item => item.Price * item.Quantity) + await method.GetAdditionalHandlingFeeAsync(cart)
        };
        orders.InsertOrder(order);
        // Called whatever the payment status, though nopCommerce skips it for an order already
        // paid or totalling zero; without a redirect this gives an empty page, not nopCommerce's
        // completed page.
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return new EmptyResult();
    }

    [HttpGet("Checkout/Completed")]
    public async Task<IActionResult> Completed(Guid orderId) =>
        Content($"<p>Thank you.</p><a href=\"/Order/{(await orders.GetOrderByGuidAsync(orderId))?.Id}\">Your order</a>", "text/html");
}

public class OrderController(IPaymentPluginManager pluginManager, OrderStore orders) : Controller
{
    private async Task<IPaymentMethod> Method(Order order) => await pluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

    [HttpGet("Order/{id:int}")]
    public async Task<IActionResult> Details(int id)
    {
        var order = orders.GetOrderById(id);
        if (order == null)
            return NotFound();
        var retry = order.PaymentStatus == PaymentStatus.Pending && await (await Method(order)).CanRePostProcessPaymentAsync(order)
            ? $"<form method=\"post\" action=\"/Order/{id}/Retry\"><button>Pay again</button></form>" : "";
        var notes = string.Concat(orders.GetNotes(id).Select(note => $"<li>{WebUtility.HtmlEncode(note.Note)}</li>"));
        return Content($"<h1>Order #{id}</h1><p>Total: {order.OrderTotal}, order status: {order.OrderStatus}, payment status: {order.PaymentStatus}, " +
            $"payment id: {order.AuthorizationTransactionId}</p><ul>{notes}</ul>{retry}" +
            $"<form method=\"post\" action=\"/Admin/Order/{id}/Refund\">Amount (empty: the rest) <input name=\"amount\"><button>Refund</button></form>" +
            $"<form method=\"post\" action=\"/Admin/Order/{id}/Cancel\"><button>Cancel order</button></form>", "text/html");
    }

    [HttpPost("Order/{id:int}/Retry")]
    public async Task<IActionResult> Retry(int id)
    {
        var order = orders.GetOrderById(id);
        var method = await Method(order);
        if (order.PaymentStatus != PaymentStatus.Pending || !await method.CanRePostProcessPaymentAsync(order))
            return BadRequest("The payment cannot be retried yet");
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return new EmptyResult();
    }

    /// <summary>Refunds the given amount (partial), or what is left of the total (full).</summary>
    [HttpPost("Admin/Order/{id:int}/Refund")]
    public async Task<IActionResult> Refund(int id, decimal? amount)
    {
        var order = orders.GetOrderById(id);
        var toRefund = amount ?? order.OrderTotal - order.RefundedAmount;
        // Goes straight to the method with no CanRefund or CanPartiallyRefund check, order note or
        // refund event, unlike nopCommerce's order processing; an amount above what is left is
        // passed on as given.
        var result = await (await Method(order)).RefundAsync(new RefundPaymentRequest
            { Order = order, AmountToRefund = toRefund, IsPartialRefund = amount != null });
        if (result.Errors.Any())
            return BadRequest(string.Join("\n", result.Errors));
        order.PaymentStatus = result.NewPaymentStatus;
        order.RefundedAmount += toRefund;
        return Redirect($"/Order/{id}");
    }

    [HttpPost("Admin/Order/{id:int}/Cancel")]
    public async Task<IActionResult> Cancel(int id)
    {
        var order = orders.GetOrderById(id);
        order.OrderStatus = OrderStatus.Cancelled;
        // Consumers are called in turn here, so one that throws stops the rest and fails the
        // request, while nopCommerce's event publisher logs such an error and goes on.
        foreach (var consumer in HttpContext.RequestServices.GetServices<IConsumer<OrderCancelledEvent>>())
            await consumer.HandleEventAsync(new OrderCancelledEvent(order));
        return Redirect($"/Order/{id}");
    }

    [HttpPost("Admin/Plugin/Uninstall")]
    public async Task<IActionResult> Uninstall([FromServices] PluginInfo plugin)
    {
        await ((BasePlugin)HttpContext.RequestServices.GetRequiredService(plugin.Type)).UninstallAsync();
        plugin.Descriptor.Installed = false;
        return Content("Uninstalled");
    }
}
