using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;
using Nop.Plugin.Payments.Satispay.Services;

namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    /// <summary>
    /// Dependency registrar
    /// </summary>
    public class DependencyRegistrar : IDependencyRegistrar
    {
        /// <summary>
        /// Register services and interfaces
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="typeFinder">Type finder</param>
        /// <param name="appSettings">App settings</param>
        public void Register(IServiceCollection services, ITypeFinder typeFinder, AppSettings appSettings)
        {
            // The license validator and RSA key service are registered as singletons, so one
            // instance serves the whole application.
            services.AddSingleton<ILicenseValidator, LicenseValidator>();
            // Scoped, so each request gets its own URL provider.
            services.AddScoped<IUrlProvider, UrlProvider>();
            services.AddSingleton<IRsaKeyService, RsaKeyService>();
        }

        /// <summary>
        /// Order of this dependency registrar implementation
        /// </summary>
        public int Order { get; } = 1;
    }
}
