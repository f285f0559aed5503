/*
 * Generates a 4096-bit RSA key pair and returns both halves as trimmed PEM text, ready to be
 * stored as plain strings.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Nop.Plugin.Payments.Satispay.Services
{
    public class RsaKeyService : IRsaKeyService
    {
        public RsaKeyPair GenerateKeyPair()
        {
            using (var rsa = new RSACryptoServiceProvider(4096))
            {
                // BouncyCastle converts the .NET key into its own key pair so that its PemWriter
                // can write out each half.
                AsymmetricCipherKeyPair keyPair = DotNetUtilities.GetRsaKeyPair(rsa);
                string fprv = GetPemKey(keyPair.Private);
                string fpub = GetPemKey(keyPair.Public);
                return new RsaKeyPair { Private = fprv, Public = fpub };
            }
        }

        private static string GetPemKey(object key)
        {
            StringBuilder strb = new StringBuilder();
            using (var strw = new StringWriter(strb))
            {
                PemWriter pw = new PemWriter(strw);
                pw.WriteObject(key);
                // Trim removes surrounding whitespace, such as the line break written after the
                // closing marker.
                return strb.ToString().Trim();
            }
        }
    }
}
