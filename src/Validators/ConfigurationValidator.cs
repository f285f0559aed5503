/*
 * Validates the payment timeout on the configuration form and rejects negative values. The
 * localized message is looked up once, when the validator is built.
 */
using FluentValidation;
using Nop.Plugin.Payments.Satispay.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace Nop.Plugin.Payments.Satispay.Validators
{
    public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
    {
        public ConfigurationValidator(ILocalizationService localizationService)
        {
            var paymentTimeoutRangeValidation =
                localizationService.GetResourceAsync("Plugins.Payments.Satispay.Fields.PaymentTimeout.RangeValidation").Result;
            
            // CascadeMode.Stop makes the rule chain for this property stop at its first failure.
            RuleFor(x => x.PaymentTimeout)
                .Cascade(CascadeMode.Stop)
                .GreaterThanOrEqualTo(0L)
                .WithMessage(paymentTimeoutRangeValidation);
        }
    }
}
