using System.Net;
using Microsoft.AspNetCore.Http;
using Nop.Plugin.Payments.Satispay.Infrastructure;
using Nop.Plugin.Payments.Satispay.Models;
using Nop.Plugin.Payments.Satispay.Validators;
using Nop.Web;
using Xunit;

namespace Satispay.Tests;

public class RuleTests
{
    [Fact]
    public void PaymentTimeoutMustNotBeNegative()
    {
        var validator = new ConfigurationValidator(new LocalizationService());
        var refused = validator.Validate(new ConfigurationModel { PaymentTimeout = -1 });
        Assert.Equal("Plugins.Payments.Satispay.Fields.PaymentTimeout.RangeValidation", Assert.Single(refused.Errors).ErrorMessage);
        Assert.True(validator.Validate(new ConfigurationModel { PaymentTimeout = 0 }).IsValid);
        Assert.True(validator.Validate(new ConfigurationModel { PaymentTimeout = 30 }).IsValid);
    }

    static bool IsValid(string remote, string local, string license)
    {
        var context = new DefaultHttpContext();
        context.Request.Host = new HostString("shop.example.com");
        context.Connection.RemoteIpAddress = IPAddress.Parse(remote);
        context.Connection.LocalIpAddress = local == null ? null : IPAddress.Parse(local);
        return new LicenseValidator(new HttpContextAccessor { HttpContext = context }).IsValid(license);
    }

    [Fact]
    public void LicenseIsRequiredOnlyForRequestsThatAreNotLocal()
    {
        Assert.False(IsValid("203.0.113.7", "198.51.100.2", null));
        Assert.False(IsValid("203.0.113.7", "198.51.100.2", "not-a-key\nnor-this"));
        Assert.True(IsValid("198.51.100.2", "198.51.100.2", null));
        Assert.True(IsValid("127.0.0.1", null, null));
    }
}
