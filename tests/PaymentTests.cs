using System.Net;
using Nop.Core.Domain.Payments;
using Nop.Web;
using Xunit;

namespace Satispay.Tests;

/// <summary>The jobs that reach the payment service: the host and the service's stand-in each on a loopback port.</summary>
public class PaymentTests
{
    private const string Cart = "cart[0].Price=12.5&cart[0].Quantity=2&cart[1].Price=3.33&cart[1].Quantity=3";

    /// <summary>Generate a key pair and get its key id, as the admin does.</summary>
    private static async Task<Store> Registered(string timeout = "15")
    {
        var store = await Store.StartWithService();
        await store.Configure("GenerateKeys", $"PaymentTimeout={timeout}&AdditionalFee=1");
        Assert.Equal(HttpStatusCode.OK, (await store.Configure("GetKeyId", "ActivationCode=CODE-1")).StatusCode);
        return store;
    }

    [Fact]
    public async Task GetKeyIdSavesTheRegisteredKeyIdAndRefusesAUsedCode()
    {
        await using var store = await Store.StartWithService();
        await store.Configure("GenerateKeys", "AdditionalFee=1");
        var page = await store.Text(await store.Configure("GetKeyId", "ActivationCode=CODE-1"));
        var keyId = store.Settings().KeyId;
        Assert.Matches("^[0-9a-f]{32}$", keyId);
        Assert.Contains($"name=\"KeyId\" value=\"{keyId}\"", page);

        Assert.Equal(HttpStatusCode.InternalServerError, (await store.Configure("GetKeyId", "ActivationCode=CODE-1")).StatusCode);
        Assert.Equal(keyId, store.Settings().KeyId);
    }

    [Fact]
    public async Task CheckoutCreatesThePendingPaymentAndRedirectsToThePayPage()
    {
        await using var store = await Registered();
        var (order, paymentId, redirect) = await store.Checkout(Cart);
        var payment = store.Payments[paymentId];

        Assert.Equal($"https://staging.online.satispay.com/pay/{paymentId}", redirect);
        Assert.Equal((3599L, "PENDING", "EUR"), ((long)payment["amountUnit"], (string)payment["status"], (string)payment["currency"]));
        Assert.Equal(store.Url + "/Plugins/PaymentSatispay/Callback?paymentId={uuid}", (string)payment["callbackUrl"]);
        Assert.InRange(DateTime.Parse((string)payment["expireDate"]).ToUniversalTime(), DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(15));
        Assert.Equal((35.99m, paymentId, PaymentStatus.Pending), (order.OrderTotal, order.AuthorizationTransactionId, order.PaymentStatus));
        Assert.Contains(store.Get<OrderStore>().GetNotes(order.Id), note => note.Note.Contains(paymentId));
    }

    [Fact]
    public async Task StagingHostsWithoutLicenceForRequestsThatAreNotLocal()
    {
        await using var store = await Registered();
        Assert.StartsWith("https://staging.online.satispay.com/pay/", (await store.Checkout(Cart)).Redirect);
        await store.Configure("Configure", "UseStagingSite=false");
        Assert.StartsWith("https://online.satispay.com/pay/", (await store.Checkout(Cart)).Redirect);
        Assert.StartsWith("https://staging.online.satispay.com/pay/", (await store.Checkout(Cart, store.Url.Replace("127.0.0.1", "127.0.0.2"))).Redirect);
    }

    [Fact]
    public async Task PayingCallsBackAndTheOrderIsPaidOnce()
    {
        await using var store = await Registered();
        var (order, paymentId, _) = await store.Checkout(Cart);
        var callback = $"Plugins/PaymentSatispay/Callback?paymentId={paymentId}";
        await store.Client.GetAsync(callback);
        Assert.Contains($"Error: Satispay ERROR for order #0", store.Get<HostLog>().Entries);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);

        var paid = await store.Pay(paymentId);
        Assert.Equal($"{store.Url}/Checkout/Completed?orderId={order.OrderGuid}", paid.Headers.Location.ToString());
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        await store.Client.GetAsync(callback);
        var notes = store.Get<OrderStore>().GetNotes(order.Id).Select(note => note.Note).ToList();
        Assert.Equal(2, notes.Count(note => note == "Satispay processed"));
        Assert.Single(notes, "Order has been marked as paid");
    }

    [Fact]
    public async Task RefundsPartialThenFullAndARefusedRefundLeavesTheStatus()
    {
        await using var store = await Registered();
        var (order, paymentId, _) = await store.Checkout(Cart);
        await store.Pay(paymentId);

        await store.Post($"Admin/Order/{order.Id}/Refund", "amount=10");
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        var refused = await store.Post($"Admin/Order/{order.Id}/Refund", "amount=30");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("code: <refund_refused>", await store.Text(refused));
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        Assert.Contains(store.Get<OrderStore>().GetNotes(order.Id), note => note.Note.StartsWith($"Unable to refund payment <{paymentId}>"));
        await store.Post($"Admin/Order/{order.Id}/Refund", "");
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
        Assert.Equal(3599L, store.Payments.Values.Where(payment => (string)payment["parentPayment"] == paymentId).Sum(payment => (long)payment["amountUnit"]));
    }

    [Fact]
    public async Task CancellingAPendingOrderCancelsTheRemotePayment()
    {
        await using var store = await Registered();
        var (order, paymentId, _) = await store.Checkout(Cart);
        await store.Post($"Admin/Order/{order.Id}/Cancel", "");
        Assert.Equal("CANCELED", (string)store.Payments[paymentId]["status"]);
        Assert.Contains(store.Get<OrderStore>().GetNotes(order.Id), note => note.Note == $"Satispay payment <{paymentId}> canceled");
    }

    [Fact]
    public async Task ACallSignedWithAnUnknownKeyIsRefused()
    {
        await using var store = await Registered();
        var (order, paymentId, _) = await store.Checkout(Cart);
        await store.Pay(paymentId);
        await store.Configure("Configure", "KeyId=unknown");
        var refused = await store.Text(await store.Post($"Admin/Order/{order.Id}/Refund", ""));
        Assert.Contains("code: <invalid_key_id>\nmessage: <The key id is not registered>", refused);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
    }
}
