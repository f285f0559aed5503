using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Plugin.Payments.Satispay;
using Nop.Web;

namespace Satispay.Tests;

/// <summary>The stand-in host started in-process with the plugin, on a loopback port of its own.</summary>
public sealed class Store : IAsyncDisposable
{
    public WebApplication App { get; private init; }
    public HttpClient Client { get; private init; }
    public string Url { get; private init; }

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
    }
}
