/*
 * Defines the check that decides whether a license key is valid.
 */
namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    public interface ILicenseValidator
    {
        bool IsValid(string license);
    }
}
