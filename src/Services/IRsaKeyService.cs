/*
 * Defines creation of the RSA key pair stored in the plugin settings.
 */
namespace Nop.Plugin.Payments.Satispay.Services
{
    public interface IRsaKeyService
    {
        RsaKeyPair GenerateKeyPair();
    }
}
