/*
 * Talks to the Satispay HTTP API for payments, refunds, cancellations, status checks and key
 * registration. Each payment call builds a JSON body and goes through SendWithSignature. That
 * method hashes the body, signs the request target, host, date and digest with the RSA private key
 * from settings, and sends the signature in an Authorization header. GetKeyId alone sends an
 * unsigned request; the key id it returns is the one that header names. Resource URLs, paths and
 * the host all come from IUrlProvider.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Nop.Plugin.Payments.Satispay.Services;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    public class SatispayClient : ISatispayClient
    {
        private readonly HttpClient _httpClient;
        private readonly IUrlProvider _urlProvider;
        private readonly SatispayPaymentSettings _satispayPaymentSettings;

        public SatispayClient(
            HttpClient httpClient,
            IUrlProvider urlProvider,
            SatispayPaymentSettings satispayPaymentSettings
        )
        {
            _httpClient = httpClient;
            _urlProvider = urlProvider;
            _satispayPaymentSettings = satispayPaymentSettings;
        }

        public async Task<string> CreatePayment(
            Guid orderId,
            decimal amount,
            string callbackUrl,
            long? paymentTimeout = null
        )
        {
            // Property names become the JSON keys. Both externalCodeSecret and metadata.orderGuid
            // carry the order GUID, and GetPaymentStatus reads the latter back. The cents cast
            // drops any fraction, so 19.999 becomes 1999. expireDate is sent as JSON null when the
            // timeout is null or 0; otherwise it is now in UTC plus that many minutes, in
            // round-trip ISO 8601 form, so 15 gives a time fifteen minutes ahead.
            var jsonObject = new
            {
                flow = "MATCH_CODE",
                externalCodeSecret = orderId.ToString(),
                currency = "EUR",
                //The payment expects an amount in cents
                amountUnit = (long)(amount * 100),
                callbackUrl = callbackUrl,
                metadata = new
                {
                    orderGuid = orderId.ToString(),
                    redirectUrl = _urlProvider.GetOrderCompleteRedirectUrl(orderId),
                },
                expireDate = paymentTimeout == null || paymentTimeout == 0
                    ? null
                    : DateTime.UtcNow.AddMinutes((double)paymentTimeout).ToString("o"),
            };

            // Posts to the payments resource with a signature and returns the new payment's id
            // from the parsed response.
            var result = await SendWithSignature("payments", HttpMethod.Post, jsonObject);

            return result.Value<string>("id");
        }

        public async Task<string> GetKeyId(string activationCode)
        {
            var jsonObject = new
            {
                public_key = _satispayPaymentSettings.PublicKey,
                activation_code = activationCode,
            };

            // The request carries no signature, date or digest; it sends only the public key from
            // settings and the activation code.
            var json = JsonConvert.SerializeObject(jsonObject);
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                _urlProvider.GetResourceUrl("authentication_keys")
            )
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };

            var response = await _httpClient.SendAsync(request);
            // A non-success status throws before the body is read, so error details from this
            // endpoint are not surfaced.
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();

            var result = JObject.Parse(responseContent);

            return result.Value<string>("key_id");
        }

        private async Task<JObject> SendWithSignature(
            string resource,
            HttpMethod httpMethod,
            object jsonObject = null
        )
        {
            // A call without a body, such as the status GET, still hashes and sends an empty
            // string, so a digest header is always present.
            var json = jsonObject != null ? JsonConvert.SerializeObject(jsonObject) : string.Empty;
            var date =
                DateTime.UtcNow.AddDays(-1).ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT";
            var sha256 = SHA256.Create();
            var hashedBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(json));
            var digest = "SHA-256=" + Convert.ToBase64String(hashedBytes);
            // The lines are joined by newline characters with no trailing one. Their order must
            // match the headers list in the Authorization value below. For a POST to payments the
            // text starts "(request-target): post " followed by the resource path.
            var wholeString =
                "(request-target): "
                + httpMethod.Method.ToLower()
                + " "
                + _urlProvider.GetResourcePath(resource)
                + "\n"
                + "host: "
                + _urlProvider.GetAuthenticationServiceHost()
                + "\n"
                + "date: "
                + date
                + "\n"
                + "digest: "
                + digest;
            var privateKey = GetPrivateKey();

            var signed = GetSigned(wholeString, privateKey);
            var authorization =
                $"Signature keyId=\"{_satispayPaymentSettings.KeyId}\", algorithm=\"rsa-sha256\", headers=\"(request-target) host date digest\", signature=\"{signed}\"";
            var request = new HttpRequestMessage(httpMethod, _urlProvider.GetResourceUrl(resource))
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            // The same host, date and digest strings that were signed go out as headers, so the
            // server can rebuild the signed text.
            request.Headers.Add("host", _urlProvider.GetAuthenticationServiceHost());
            request.Headers.Add("date", date);
            request.Headers.Add("digest", digest);
            request.Headers.Add("Authorization", authorization);

            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            // The body is parsed before the status check so an error's code and message can go
            // into the exception. A reply that is not JSON throws from Parse instead.
            var jsonResponse = JObject.Parse(responseContent);
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (Exception exception)
            {
                var message = exception.Message + $"\ncode: <{jsonResponse["code"]}>\nmessage: <{jsonResponse["message"]}>";
                // The thrown exception is a plain Exception holding the HTTP error text plus the
                // API's code and message; the original is not kept as its inner exception.
                throw new Exception(message);
            }

            return jsonResponse;
        }

        static private string GetSigned(string toBeSigned, AsymmetricCipherKeyPair privateKey)
        {
            // Signs the UTF-8 bytes with RSA over SHA-256 and returns the signature as Base64, the
            // form placed in the signature field.
            var signer = SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(true, privateKey.Private);

            var tabToBeSigned = Encoding.UTF8.GetBytes(toBeSigned);
            signer.BlockUpdate(tabToBeSigned, 0, tabToBeSigned.Length);

            var signature = signer.GenerateSignature();

            var signed = Convert.ToBase64String(signature);

            return signed;
        }

        private AsymmetricCipherKeyPair GetPrivateKey()
        {
            using (var privateKeyReader = new StringReader(_satispayPaymentSettings.PrivateKey))
            {
                var privateKeyObject = new PemReader(privateKeyReader).ReadObject();

                // The PEM text must decode to a key pair. Any other object makes the cast yield
                // null, and GetSigned then fails when it reads the private part.
                var privateKeyAssymetricCipher = privateKeyObject as AsymmetricCipherKeyPair;

                return privateKeyAssymetricCipher;
            }
        }

        public async Task<string> CreateRefund(Guid orderId, string paymentId, decimal amount)
        {
            // A refund is a new payment with flow REFUND that points at the original through
            // parentPayment; its amount uses the same cents cast as CreatePayment.
            var jsonObject = new
            {
                flow = "REFUND",
                externalCodeSecret = orderId.ToString(),
                currency = "EUR",
                amountUnit = (long)(amount * 100),
                parentPayment = paymentId,
                metadata = new { orderGuid = orderId.ToString() },
            };

            var result = await SendWithSignature("payments", HttpMethod.Post, jsonObject);

            return result.Value<string>("id");
        }
        public async Task CancelPayment(string paymentId)
        {
            var jsonObject = new
            {
                action = "CANCEL_OR_REFUND"
            };

            // The response is discarded, but an error status still throws from SendWithSignature.
            await SendWithSignature($"payments/{paymentId}", HttpMethod.Put, jsonObject);
        }

        public async Task<SatispayPaymentStatus> GetPaymentStatus(string paymentId)
        {
            var result = await SendWithSignature($"payments/{paymentId}", HttpMethod.Get);
            // Paid is true only for status ACCEPTED in any letter case; every other status counts
            // as unpaid.
            var paid = string.Compare(result["status"].ToString(),"ACCEPTED", StringComparison.InvariantCultureIgnoreCase) == 0;
            // Reads the order GUID that CreatePayment put in metadata; a payment without it, or
            // with a value Guid.Parse rejects, throws here.
            var orderGuid= Guid.Parse(result["metadata"]["orderGuid"].ToString());
            return new SatispayPaymentStatus()
            {
                Paid = paid,
                OrderGuid = orderGuid
            };
        }
    }
}
