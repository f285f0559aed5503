// Stand-in for the Satispay payment service, written from SatispayClient's calls: registers public keys
// for activation codes, checks the HTTP signature of every other call, keeps payments and refunds in
// memory, and serves the shopper's pay page, which calls the store back as the real service does.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SatispayServer;

public static class PaymentServer
{
    private static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    private static IResult Json(JsonObject payment) => Results.Content(payment.ToJsonString(), "application/json");

    /// <summary>Setting: ActivationCodes, comma separated; each registers one key.</summary>
    public static WebApplication Build(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton(new Dictionary<string, JsonObject>());
        var app = builder.Build();
        var codes = new ConcurrentDictionary<string, bool>((app.Configuration["ActivationCodes"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToDictionary(code => code, _ => true));
        var keys = new ConcurrentDictionary<string, RSA>();
        var payments = app.Services.GetRequiredService<Dictionary<string, JsonObject>>();

        app.MapPost("/g_business/v1/authentication_keys", (JsonObject request) =>
        {
            var code = (string)request["activation_code"] ?? "";
            if (!codes.TryRemove(code, out _))
                return Error(403, "invalid_activation_code", "The activation code is empty, unknown or already used");
            var key = RSA.Create();
            try
            {
                key.ImportFromPem((string)request["public_key"]);
            }
            catch (Exception exception) when (exception is ArgumentException or CryptographicException)
            {
                codes[code] = true;
                return Error(400, "invalid_public_key", "The public key is not a PEM RSA key");
            }
            var keyId = Guid.NewGuid().ToString("N");
            keys[keyId] = key;
            return Results.Json(new { key_id = keyId });
        });

        // Rebuilds the signing string from the request and verifies it with the key registered for keyId.
        async Task<(JsonObject Body, IResult Error)> Signed(HttpRequest request)
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            var fields = Regex.Matches(request.Headers.Authorization.ToString(), "(\\w+)=\"([^\"]*)\"")
                .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value);
            if (!fields.TryGetValue("keyId", out var keyId) || !keys.TryGetValue(keyId, out var key))
                return (null, Error(401, "invalid_key_id", "The key id is not registered"));
            var digest = "SHA-256=" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
            if (request.Headers["Digest"] != digest)
                return (null, Error(401, "invalid_digest", "The digest does not match the body"));
            var signingString = $"(request-target): {request.Method.ToLowerInvariant()} {request.Path}\nhost: {request.Headers.Host}\n" +
                $"date: {request.Headers.Date}\ndigest: {digest}";
            var signature = new byte[1024];
            if (!fields.TryGetValue("signature", out var signed) || !Convert.TryFromBase64String(signed, signature, out var length) ||
                !key.VerifyData(Encoding.UTF8.GetBytes(signingString), signature.AsSpan(0, length), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return (null, Error(401, "invalid_signature", "The signature does not verify"));
            return (body.Length == 0 ? null : JsonNode.Parse(body).AsObject(), null);
        }

        JsonObject Store(JsonObject payment, string status)
        {
            payment["id"] = Guid.NewGuid().ToString();
            payment["status"] = status;
            payments[(string)payment["id"]] = payment;
            return payment;
        }

        long Refunded(string parentId) =>
            payments.Values.Where(payment => (string)payment["parentPayment"] == parentId).Sum(payment => (long)payment["amountUnit"]);

        // A refund may not take the parent's refunds beyond its amount.
        IResult Refund(JsonObject parent, JsonObject refund)
        {
            var refunded = Refunded((string)parent["id"]);
            if ((string)parent["status"] != "ACCEPTED" || refunded + (long)refund["amountUnit"] > (long)parent["amountUnit"])
                return Error(400, "refund_refused", $"Payment {parent["id"]} is {parent["status"]} with {(long)parent["amountUnit"] - refunded} left to refund");
            refund["parentPayment"] = (string)parent["id"];
            return Json(Store(refund, "ACCEPTED"));
        }

        app.MapPost("/g_business/v1/payments", async (HttpRequest request) =>
        {
            var (payment, error) = await Signed(request);
            if (error != null)
                return error;
            lock (payments)
            {
                if ((string)payment["flow"] == "MATCH_CODE")
                    return Json(Store(payment, "PENDING"));
                if ((string)payment["flow"] != "REFUND")
                    return Error(400, "invalid_flow", "The flow must be MATCH_CODE or REFUND");
                return payments.TryGetValue((string)payment["parentPayment"] ?? "", out var parent)
                    ? Refund(parent, payment)
                    : Error(404, "not_found", "The parent payment does not exist");
            }
        });

        app.MapGet("/g_business/v1/payments/{id}", async (HttpRequest request, string id) =>
        {
            var (_, error) = await Signed(request);
            lock (payments)
                return error ?? (payments.TryGetValue(id, out var payment) ? Json(payment) : Error(404, "not_found", "The payment does not exist"));
        });

        // CANCEL_OR_REFUND: a pending payment is canceled, an accepted one refunded in full.
        app.MapPut("/g_business/v1/payments/{id}", async (HttpRequest request, string id) =>
        {
            var (body, error) = await Signed(request);
            if (error != null)
                return error;
            lock (payments)
            {
                if (!payments.TryGetValue(id, out var payment))
                    return Error(404, "not_found", "The payment does not exist");
                if ((string)body?["action"] != "CANCEL_OR_REFUND")
                    return Error(400, "invalid_action", "The action must be CANCEL_OR_REFUND");
                if ((string)payment["status"] != "PENDING")
                    return Refund(payment, new JsonObject { ["flow"] = "REFUND", ["currency"] = (string)payment["currency"],
                        ["amountUnit"] = (long)payment["amountUnit"] - Refunded(id) });
                payment["status"] = "CANCELED";
                return Json(payment);
            }
        });

        // The shopper's side.
        app.MapGet("/pay/{id}", (string id) =>
        {
            lock (payments)
                return payments.TryGetValue(id, out var payment)
                    ? Results.Content($"<h1>Satispay</h1><p>Pay {(long)payment["amountUnit"] / 100m:0.00} {payment["currency"]}, status {payment["status"]}</p>" +
                        $"<form method=\"post\"><button>Pay</button></form>", "text/html")
                    : Results.NotFound();
        });

        app.MapPost("/pay/{id}", async (string id, IHttpClientFactory clients) =>
        {
            JsonObject payment;
            lock (payments)
            {
                if (!payments.TryGetValue(id, out payment))
                    return Results.NotFound();
                var expireDate = (string)payment["expireDate"];
                if ((string)payment["status"] != "PENDING" || expireDate != null && DateTimeOffset.Parse(expireDate) < DateTimeOffset.UtcNow)
                    return Results.BadRequest($"Payment {id} is {payment["status"]} and can't be paid");
                payment["status"] = "ACCEPTED";
            }
            var callbackUrl = ((string)payment["callbackUrl"])?.Replace("{uuid}", WebUtility.UrlEncode(id));
            if (callbackUrl != null)
            {
                var callback = await clients.CreateClient().GetAsync(callbackUrl);
                app.Logger.LogInformation("Callback {Url}: {Status}", callbackUrl, callback.StatusCode);
            }
            return Results.Redirect((string)payment["metadata"]?["redirectUrl"] ?? "/pay/" + id);
        });

        return app;
    }
}
