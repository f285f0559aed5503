/*
 * Carries a generated RSA key pair as two text strings.
 */
namespace Nop.Plugin.Payments.Satispay.Services
{
    public class RsaKeyPair
    {
        public string Private { get; set; }

        public string Public { get; set; }
    }
}
