// Stand-in for the store platform's Nop.Web.Framework library: only the types and members the plugin uses.
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePaymentController : Controller { }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Stands in for the platform's admin sign-in check, which is not rebuilt: it lets every request through.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute { }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NopResourceDisplayNameAttribute(string resourceKey) : Attribute
    {
        public string ResourceKey { get; } = resourceKey;
    }

    /// <summary>Gives a property marked with NopResourceDisplayName the text of its resource as display name.</summary>
    public class NopResourceDisplayNameProvider(ILocalizationService localizationService) : IDisplayMetadataProvider
    {
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            var attribute = context.Attributes.OfType<NopResourceDisplayNameAttribute>().FirstOrDefault();
            if (attribute != null)
                context.DisplayMetadata.DisplayName = () => localizationService.GetResourceAsync(attribute.ResourceKey).Result;
        }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> { }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class HttpClientBuilderExtensions
    {
        /// <summary>
        /// With the host setting PaymentServiceAddress (such as http://127.0.0.1:5100), every request goes to that
        /// address with its path, query, headers and body unchanged: the Host header still names the service.
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder) =>
            httpClientBuilder.AddHttpMessageHandler(provider =>
                new ServiceAddressHandler(provider.GetRequiredService<IConfiguration>()["PaymentServiceAddress"]));
    }

    public class ServiceAddressHandler(string address) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(address))
            {
                request.Headers.Host ??= request.RequestUri.Authority;
                request.RequestUri = new Uri(new Uri(address), request.RequestUri.PathAndQuery);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
