// Stand-in for the store platform's host program: loads the plugin by its descriptor and joins it in
// through its own dependency registrar, startup and route provider, as the platform does.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

public record PluginInfo(PluginDescriptor Descriptor, Type Type);

public static class NopHost
{
    public static WebApplication Build(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var services = builder.Services;

        var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.json")));
        var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
        var types = assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract).ToList();
        IEnumerable<T> Create<T>() => types.Where(typeof(T).IsAssignableFrom).Select(type => (T)Activator.CreateInstance(type));
        // Exactly one concrete payment method type must be in the plugin's assembly, or Single
        // throws at start, unlike nopCommerce, which loads any number of plugins.
        var plugin = new PluginInfo(descriptor, types.Single(typeof(IPaymentMethod).IsAssignableFrom));

        services.AddHttpContextAccessor();
        services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
        services.AddControllersWithViews().AddApplicationPart(typeof(NopHost).Assembly).AddApplicationPart(assembly);
        services.AddOptions<MvcOptions>().Configure<ILocalizationService>((options, localizationService) =>
            options.ModelMetadataDetailsProviders.Add(new NopResourceDisplayNameProvider(localizationService)));

        void Register<T>(ServiceLifetime lifetime) where T : class
        {
            services.Add(new ServiceDescriptor(typeof(T), typeof(T), lifetime));
            foreach (var contract in typeof(T).GetInterfaces())
                services.Add(new ServiceDescriptor(contract, provider => provider.GetRequiredService<T>(), lifetime));
        }
        Register<SettingService>(ServiceLifetime.Singleton);
        Register<LocalizationService>(ServiceLifetime.Singleton);
        Register<OrderStore>(ServiceLifetime.Singleton);
        Register<PaymentService>(ServiceLifetime.Singleton);
        Register<HostLog>(ServiceLifetime.Singleton);
        Register<StoreContext>(ServiceLifetime.Scoped);
        Register<PaymentPluginManager>(ServiceLifetime.Scoped);
        services.AddSingleton(plugin);

        // The type finder is passed as null, where nopCommerce passes its own, so a registrar that
        // scans types through it throws here.
        foreach (var registrar in Create<IDependencyRegistrar>().OrderBy(registrar => registrar.Order))
            registrar.Register(services, null, new AppSettings());
        var startups = Create<INopStartup>().OrderBy(startup => startup.Order).ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(services, builder.Configuration);

        // Settings are loaded for the current store each time they are resolved, so saved values reach the plugin.
        foreach (var type in types.Where(typeof(ISettings).IsAssignableFrom))
            services.AddScoped(type, provider => provider.GetRequiredService<SettingService>()
                .Load(type, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id));
        services.AddScoped(plugin.Type);
        foreach (var type in types)
            foreach (var consumer in type.GetInterfaces().Where(contract => contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);

        var app = builder.Build();
        foreach (var startup in startups)
            startup.Configure(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}");
        app.MapControllerRoute("HomePage", "", new { controller = "Home", action = "Index" });
        foreach (var routeProvider in Create<IRouteProvider>().OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllers();

        // The store keeps its data in memory, so every start is a first start: install the plugin.
        using (var scope = app.Services.CreateScope())
        {
            ((BasePlugin)scope.ServiceProvider.GetRequiredService(plugin.Type)).InstallAsync().GetAwaiter().GetResult();
            descriptor.Installed = true;
        }
        return app;
    }
}
