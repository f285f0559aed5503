// Stand-in for the store platform's services: plain in-memory versions of what the plugin calls.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;

namespace Nop.Web;

/// <summary>Settings as "type.property" keys per store; store 0 holds the shared defaults.</summary>
public class SettingService : ISettingService
{
    private readonly ConcurrentDictionary<(string Key, int StoreId), string> _settings = new();

    private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

    private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
        Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

    private void Set(string key, object value, int storeId) =>
        _settings[(key, storeId)] = Convert.ToString(value, CultureInfo.InvariantCulture);

    public object Load(Type type, int storeId)
    {
        var settings = Activator.CreateInstance(type);
        foreach (var property in type.GetProperties())
            if ((_settings.TryGetValue((Key(type, property.Name), storeId), out var value) ||
                 _settings.TryGetValue((Key(type, property.Name), 0), out value)) && value != null)
                property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
        return settings;
    }

    public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => Task.FromResult((T)Load(typeof(T), storeId));

    public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in typeof(T).GetProperties())
            Set(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
        return Task.CompletedTask;
    }

    public Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        foreach (var key in _settings.Keys.Where(key => key.Key.StartsWith(typeof(T).Name.ToLowerInvariant() + ".")))
            _settings.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new() => Task.FromResult(_settings.ContainsKey((Key(keySelector), storeId)));

    public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            Set(Key(keySelector), keySelector.Compile()(settings), storeId);
        else
            _settings.TryRemove((Key(keySelector), storeId), out _);
        return Task.CompletedTask;
    }

    public Task ClearCacheAsync() => Task.CompletedTask;
}

/// <summary>Locale resources; a missing one reads as its key.</summary>
public class LocalizationService : ILocalizationService
{
    private readonly ConcurrentDictionary<string, string> _resources = new() { ["Admin.Plugins.Saved"] = "The plugin has been saved" };

    /// <summary>
    /// Keys are matched exactly here, while nopCommerce trims and lowercases resource keys and
    /// keeps values per language.
    /// </summary>
    public Task<string> GetResourceAsync(string resourceKey) =>
        Task.FromResult(_resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);

    public Task AddOrUpdateLocaleResourceAsync(string resourceName, string resourceValue)
    {
        _resources[resourceName] = resourceValue;
        return Task.CompletedTask;
    }

    public Task DeleteLocaleResourceAsync(string resourceName) => Task.FromResult(_resources.TryRemove(resourceName, out _));
}

/// <summary>Orders and their notes, kept by reference.</summary>
public class OrderStore : IOrderService, IOrderProcessingService
{
    private readonly List<Order> _orders = new();

    public List<OrderNote> Notes { get; } = new();

    public Order GetOrderById(int id)
    {
        lock (_orders) return _orders.FirstOrDefault(order => order.Id == id);
    }

    public void InsertOrder(Order order)
    {
        lock (_orders)
        {
            order.Id = _orders.Count + 1;
            _orders.Add(order);
        }
    }

    public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
    {
        lock (_orders) return Task.FromResult(_orders.FirstOrDefault(order => order.OrderGuid == orderGuid));
    }

    public Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        lock (Notes) Notes.Add(orderNote);
        return Task.CompletedTask;
    }

    public List<OrderNote> GetNotes(int orderId)
    {
        lock (Notes) return Notes.Where(note => note.OrderId == orderId).ToList();
    }

    /// <summary>
    /// Does nothing here: orders are held by reference, so changes already stand, where nopCommerce
    /// writes the order to its database.
    /// </summary>
    public Task UpdateOrderAsync(Order order) => Task.CompletedTask;

    public bool CanMarkOrderAsPaid(Order order) =>
        order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized;

    /// <summary>
    /// Skips the CanMarkOrderAsPaid check that makes nopCommerce throw, sets Processing outright
    /// rather than working out the status, and raises no order-paid event.
    /// </summary>
    public Task MarkOrderAsPaidAsync(Order order)
    {
        order.PaymentStatus = PaymentStatus.Paid;
        order.OrderStatus = OrderStatus.Processing;
        return InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "Order has been marked as paid", CreatedOnUtc = DateTime.UtcNow });
    }
}

public class PaymentService : IPaymentService
{
    /// <summary>A fixed fee, or a percentage of the cart's total.</summary>
    public Task<decimal> CalculateAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
    {
        if (fee <= 0)
            return Task.FromResult(0m);
        // The percentage is taken of price times quantity alone and always rounded to two places,
        // where nopCommerce takes it of the cart total and rounds by setting; 3 items at 10 with
        // 2.5 give 30 × 2.5 / 100 = 0.75.
        return Task.FromResult(Math.Round(usePercentage ? cart.Sum(item => item.Price * item.Quantity) * fee / 100 : fee, 2));
    }
}

/// <summary>The host's log, written to the console; notifications also go to the current request's page.</summary>
public class HostLog(ILogger<HostLog> logger, IHttpContextAccessor httpContextAccessor) : Nop.Services.Logging.ILogger, INotificationService
{
    public List<string> Entries { get; } = new();

    private void Write(string entry)
    {
        lock (Entries) Entries.Add(entry);
        logger.LogInformation("{Entry}", entry);
    }

    public Task ErrorAsync(string message)
    {
        Write("Error: " + message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The encode flag is ignored and the message lives only in this request's Items, where
    /// nopCommerce keeps it, with its encode flag, in TempData for the next page.
    /// </summary>
    public void SuccessNotification(string message, bool encode = true)
    {
        Write("Success: " + message);
        var items = httpContextAccessor.HttpContext?.Items;
        if (items != null)
            items["notifications"] = ((items["notifications"] as List<string>) ?? new List<string>()).Append(message).ToList();
    }
}

/// <summary>One store, whose Url is the host's StoreUrl setting; the admin's store scope is a query or cookie value, 0 by default.</summary>
public class StoreContext(IHttpContextAccessor httpContextAccessor, IConfiguration configuration)
    : IStoreContext, IStoreService, IWebHelper, IWorkContext, IAddressService
{
    private Store Store => new() { Id = 1, Name = "Store", Url = configuration["StoreUrl"] };

    public Task<Store> GetCurrentStoreAsync() => Task.FromResult(Store);

    public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(storeId == 1 ? Store : null);

    public Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var context = httpContextAccessor.HttpContext;
        string scope = context.Request.Query["storeScope"];
        if (scope != null)
            context.Response.Cookies.Append("storeScope", scope);
        else
            scope = context.Request.Cookies["storeScope"];
        return Task.FromResult(int.TryParse(scope, out var storeId) ? storeId : 0);
    }

    public string GetStoreLocation()
    {
        var request = httpContextAccessor.HttpContext.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}/";
    }
}

/// <summary>Loads the payment plugin by system name; the host activates it when it installs it.</summary>
public class PaymentPluginManager(IServiceProvider serviceProvider, PluginInfo plugin) : IPaymentPluginManager
{
    public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
    {
        if (systemName != plugin.Descriptor.SystemName)
            return Task.FromResult<IPaymentMethod>(null);
        var method = (BasePlugin)serviceProvider.GetRequiredService(plugin.Type);
        method.PluginDescriptor = plugin.Descriptor;
        return Task.FromResult((IPaymentMethod)method);
    }

    public bool IsPluginActive(IPaymentMethod paymentMethod) => ((BasePlugin)paymentMethod).PluginDescriptor.Installed;
}
