using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Payments.Satispay;
using Nop.Services.Payments;
using Nop.Web;
using Xunit;

namespace Satispay.Tests;

/// <summary>The jobs that need only the host: each through the host's own wiring of the plugin.</summary>
public class StoreTests
{
    [Fact]
    public async Task InstallStoresSettingsAndResourcesAndUninstallRemovesThem()
    {
        await using var store = await Store.Start();
        var resources = store.Get<LocalizationService>();
        Assert.True(store.Settings().UseStagingSite);
        Assert.Equal("Must be a positive number",
            await resources.GetResourceAsync("Plugins.Payments.Satispay.Fields.PaymentTimeout.RangeValidation"));
        Assert.Equal("RSA Public Key", await resources.GetResourceAsync("Plugins.Payments.Satispay.Fields.PublicKey"));

        Assert.Equal(HttpStatusCode.OK, (await store.Post("Admin/Plugin/Uninstall", "")).StatusCode);
        Assert.False(store.Settings().UseStagingSite);
        Assert.Equal("Plugins.Payments.Satispay.Fields.PublicKey", await resources.GetResourceAsync("Plugins.Payments.Satispay.Fields.PublicKey"));
    }

    [Fact]
    public async Task ConfigurePageForcesStagingWithoutLicenceAndShowsStoreOverrides()
    {
        await using var store = await Store.Start();
        await store.Post("Admin/PaymentSatispay/Configure", "UseStagingSite=false&AdditionalFee=0&PaymentTimeout=0");
        var local = await store.Client.GetStringAsync("Admin/PaymentSatispay/Configure");
        Assert.Contains("id=\"UseStagingSite\" name=\"UseStagingSite\" value=\"true\" />", local);

        var remote = await store.Client.GetStringAsync(store.Url.Replace("127.0.0.1", "127.0.0.2") + "/Admin/PaymentSatispay/Configure");
        Assert.Contains("id=\"UseStagingSite\" name=\"UseStagingSite\" value=\"true\" checked=\"checked\" disabled=\"disabled\"", remote);
        Assert.DoesNotContain("OverrideForStore", remote);

        var scoped = await store.Client.GetStringAsync("Admin/PaymentSatispay/Configure?storeScope=1");
        Assert.Contains("name=\"PaymentTimeout_OverrideForStore\"", scoped);
    }

    [Fact]
    public async Task SaveStoresSettingsPerScopeAndRefusesNegativeTimeout()
    {
        await using var store = await Store.Start();
        var saved = await store.Text(await store.Post("Admin/PaymentSatispay/Configure",
            "LicenseKey=key&UseStagingSite=true&AdditionalFee=1.5&AdditionalFeePercentage=true&PaymentTimeout=15&KeyId=id-1"));
        Assert.Contains("The plugin has been saved", saved);
        var settings = store.Settings();
        Assert.Equal(("key", 1.5m, true, 15L, "id-1"), (settings.LicenseKey, settings.AdditionalFee, settings.AdditionalFeePercentage, settings.PaymentTimeout, settings.KeyId));

        var request = new HttpRequestMessage(HttpMethod.Post, "Admin/PaymentSatispay/Configure")
            { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["AdditionalFee"] = "3", ["AdditionalFee_OverrideForStore"] = "true", ["PaymentTimeout"] = "20" }) };
        request.Headers.Add("Cookie", "storeScope=1");
        await store.Client.SendAsync(request);
        Assert.Equal((3m, 15L), (store.Settings(1).AdditionalFee, store.Settings(1).PaymentTimeout));
        Assert.Equal(1.5m, store.Settings().AdditionalFee);

        var refused = await store.Text(await store.Post("Admin/PaymentSatispay/Configure", "AdditionalFee=9&PaymentTimeout=-1"));
        Assert.Contains("Must be a positive number", refused);
        Assert.DoesNotContain("The plugin has been saved", refused);
        Assert.Equal((1.5m, 15L), (store.Settings().AdditionalFee, store.Settings().PaymentTimeout));
    }

    [Fact]
    public async Task GenerateKeysSavesAndShowsANewPemPair()
    {
        await using var store = await Store.Start();
        var page = await store.Text(await store.Post("Admin/PaymentSatispay/GenerateKeys", "AdditionalFee=0&PrivateKey=old"));
        var settings = store.Settings();
        Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", settings.PrivateKey);
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", settings.PublicKey);
        Assert.Contains(WebUtility.HtmlEncode(settings.PublicKey).Replace("\n", "&#xA;").Replace("+", "&#x2B;"), page);
    }

    [Theory]
    [InlineData("false", "1.5")]
    [InlineData("true", "2.28")]
    public async Task CheckoutShowsDescriptionFeeAndRedirectionTip(string percentage, string fee)
    {
        await using var store = await Store.Start();
        await store.Post("Admin/PaymentSatispay/Configure", $"AdditionalFee=1.5&AdditionalFeePercentage={percentage}");
        var page = await store.Text(await store.Post("Checkout", "cart[0].Price=20&cart[0].Quantity=7&cart[1].Price=12&cart[1].Quantity=1"));
        Assert.Contains("You will be redirected to Satispay to complete your payment.", page);
        Assert.Contains($"Additional fee: {fee}", page);
        Assert.Contains("You will be redirected to the Satispay payment page to complete the order.", page);
    }

    [Fact]
    public async Task CancelOrderRedirectsToTheHomePage()
    {
        await using var store = await Store.Start();
        var response = await store.Post("Plugins/PaymentSatispay/CancelOrder", "reason=none");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/", response.Headers.Location.ToString());
    }

    [Fact]
    public async Task PaymentRulesOfTheMethod()
    {
        await using var store = await Store.Start();
        using var scope = store.App.Services.CreateScope();
        var method = await scope.ServiceProvider.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(SatispayPaymentProcessor.SystemName);

        Assert.False(await method.CanRePostProcessPaymentAsync(new Order { CreatedOnUtc = DateTime.UtcNow.AddSeconds(-50) }));
        Assert.True(await method.CanRePostProcessPaymentAsync(new Order { CreatedOnUtc = DateTime.UtcNow.AddMinutes(-1) }));

        Assert.Equal("Capture method not supported", Assert.Single((await method.CaptureAsync(new CapturePaymentRequest())).Errors));
        Assert.Equal("Void method not supported", Assert.Single((await method.VoidAsync(new VoidPaymentRequest())).Errors));
        Assert.Equal("Recurring payment not supported", Assert.Single((await method.ProcessRecurringPaymentAsync(new ProcessPaymentRequest())).Errors));
        Assert.Equal("Cancel recurring payment not supported",
            Assert.Single((await method.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Errors));
    }
}
