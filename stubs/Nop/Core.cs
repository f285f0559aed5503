// Stand-in for the store platform's Nop.Core library: only the types and members the plugin uses.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext { }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public class NopException(string message) : Exception(message);
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }

    public class AppSettings { }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface ITypeFinder { }
}

namespace Nop.Core.Infrastructure.DependencyManagement
{
    public interface IDependencyRegistrar
    {
        void Register(IServiceCollection services, Nop.Core.Infrastructure.ITypeFinder typeFinder, AppSettings appSettings);
        int Order { get; }
    }
}

namespace Nop.Core.Domain.Orders
{
    /// <summary>
    /// Members are numbered from 0 here, while nopCommerce gives them 10, 20, 30 and 40, so stored
    /// or compared numbers differ.
    /// </summary>
    public enum OrderStatus { Pending, Processing, Complete, Cancelled }

    public class Order
    {
        public int Id { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderNote
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem
    {
        public decimal Price { get; set; }
        public int Quantity { get; set; }
    }

    public class OrderCancelledEvent(Order order)
    {
        public Order Order { get; } = order;
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// nopCommerce numbers these 10, 20, 30, 35, 40 and 50, not from 0 as here.
    /// </summary>
    public enum PaymentStatus { Pending, Authorized, Paid, PartiallyRefunded, Refunded, Voided }
}

namespace Nop.Core.Domain.Stores
{
    public class Store
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
