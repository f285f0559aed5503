// Stand-in for the store platform's Nop.Services library: only the types and members the plugin and the stand-in host use.
using System.Linq.Expressions;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
            bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task ClearCacheAsync();
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(string resourceName, string resourceValue);
        Task DeleteLocaleResourceAsync(string resourceName);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task UpdateOrderAsync(Order order);
    }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        public IList<string> SupportedVersions { get; set; }
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public bool Installed { get; set; }
    }

    public abstract class BasePlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Payments
{
    /// <summary>
    /// Numbered from 0 in steps of one here; nopCommerce's values are 0, 10 and 20, and for
    /// PaymentMethodType 0, 10, 15 and 20.
    /// </summary>
    public enum RecurringPaymentType { NotSupported, Manual, Automatic }

    public enum PaymentMethodType { Unknown, Standard, Redirection, Button }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => Errors.Count == 0;
        public PaymentStatus NewPaymentStatus { get; set; }
    }

    /// <summary>
    /// Empty here, while nopCommerce's request carries the order guid, order total, customer id and
    /// store id.
    /// </summary>
    public class ProcessPaymentRequest { }
    public class ProcessPaymentResult : PaymentResult { }
    public class PostProcessPaymentRequest { public Order Order { get; set; } }
    public class CapturePaymentRequest { public Order Order { get; set; } }
    public class CapturePaymentResult : PaymentResult { }
    public class VoidPaymentRequest { public Order Order { get; set; } }
    public class VoidPaymentResult : PaymentResult { }
    public class CancelRecurringPaymentRequest { public Order Order { get; set; } }
    public class CancelRecurringPaymentResult : PaymentResult { }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResult { }

    /// <summary>The calls the platform makes on a payment method.</summary>
    public interface IPaymentMethod
    {
        /// <summary>
        /// nopCommerce's interface also has members such as SupportRefund, PaymentMethodType,
        /// HidePaymentMethodAsync and ValidatePaymentFormAsync, left out here, so no host code
        /// consults them.
        /// </summary>
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        string GetPublicViewComponentName();
        Task<string> GetPaymentMethodDescriptionAsync();
    }

    public interface IPaymentService
    {
        Task<decimal> CalculateAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService { }
}
