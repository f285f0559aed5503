using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Plugin.Payments.Satispay;
using Nop.Web;
using SatispayServer;

namespace Satispay.Tests;

/// <summary>The stand-in host started in-process with the plugin, on a loopback port of its own.</summary>
public sealed class Store : IAsyncDisposable
{
    public WebApplication App { get; private init; }
    public HttpClient Client { get; private init; }
    public string Url { get; private init; }
    public WebApplication Service { get; private set; }

    public Dictionary<string, JsonObject> Payments => Service.Services.GetRequiredService<Dictionary<string, JsonObject>>();

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Also listens on 127.0.0.2: a request sent there comes from another address, so it is not local.</summary>
    public static async Task<Store> Start(params string[] settings)
    {
        var port = FreePort();
        var url = $"http://127.0.0.1:{port}";
        var app = NopHost.Build(new[] { "--urls", $"{url};http://127.0.0.2:{port}", "--StoreUrl", url + "/",
            "--Logging:LogLevel:Default", "Warning" }.Concat(settings).ToArray());
        await app.StartAsync();
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(url) };
        return new Store { App = app, Client = client, Url = url };
    }

    /// <summary>With the payment service's stand-in on a port of its own, the store's calls pointed at it.</summary>
    public static async Task<Store> StartWithService()
    {
        var serviceUrl = $"http://127.0.0.1:{FreePort()}";
        var service = PaymentServer.Build("--urls", serviceUrl, "--ActivationCodes", "CODE-1,CODE-2", "--Logging:LogLevel:Default", "Warning");
        await service.StartAsync();
        var store = await Start("--PaymentServiceAddress", serviceUrl);
        store.Service = service;
        return store;
    }

    /// <summary>Posts the configuration form as the page holds it (the stored settings), with the changes first.</summary>
    public Task<HttpResponseMessage> Configure(string action, string changes)
    {
        var settings = Settings();
        return Post("Admin/PaymentSatispay/" + action, changes + $"&AdditionalFee={settings.AdditionalFee}&PaymentTimeout={settings.PaymentTimeout}" +
            $"&UseStagingSite={settings.UseStagingSite}&KeyId={settings.KeyId}&PrivateKey={Uri.EscapeDataString(settings.PrivateKey ?? "")}" +
            $"&PublicKey={Uri.EscapeDataString(settings.PublicKey ?? "")}");
    }

    /// <summary>Places an order of the cart from the given address; its payment id is in the redirect.</summary>
    public async Task<(Order Order, string PaymentId, string Redirect)> Checkout(string cart, string url = null)
    {
        var response = await Client.PostAsync((url ?? Url) + "/Checkout/Confirm",
            new StringContent(cart, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"));
        var redirect = response.Headers.Location?.ToString() ?? await Text(response);
        var paymentId = redirect.Split('/').Last();
        var order = await Get<OrderStore>().GetOrderByGuidAsync(Guid.Parse((string)Payments[paymentId]["metadata"]["orderGuid"]));
        return (order, paymentId, redirect);
    }

    /// <summary>The shopper pays on the payment service's pay page.</summary>
    public Task<HttpResponseMessage> Pay(string paymentId) => Client.PostAsync(Service.Urls.First() + "/pay/" + paymentId, null);

    public T Get<T>() => App.Services.GetRequiredService<T>();

    public SatispayPaymentSettings Settings(int storeId = 0) =>
        (SatispayPaymentSettings)Get<SettingService>().Load(typeof(SatispayPaymentSettings), storeId);

    public Task<HttpResponseMessage> Post(string path, string form) =>
        Client.PostAsync(path, new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"));

    public async Task<string> Text(HttpResponseMessage response) => await response.Content.ReadAsStringAsync();

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.DisposeAsync();
        if (Service != null)
            await Service.DisposeAsync();
    }
}
