// Stand-in of Opayo's Pi REST API (merchant session keys, card identifiers, transactions, 3-D Secure
// completion, instructions), written from the plugin's calls. One vendor account, state in memory.
// Start: dotnet run --project stubs/OpayoGateway -- [--urls https://127.0.0.1:5443] [--CertFile path.pem]
//        [--VendorName ..] [--IntegrationKey ..] [--IntegrationPassword ..]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
if (string.IsNullOrWhiteSpace(cfg["urls"]))
    builder.WebHost.UseUrls("https://127.0.0.1:5443");
var cert = Gateway.MakeCertificate();
if (!string.IsNullOrWhiteSpace(cfg["CertFile"]))
    File.WriteAllText(cfg["CertFile"], cert.ExportCertificatePem());
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
builder.Services.AddCors(o => o.AddPolicy("page", p => p.SetIsOriginAllowed(Gateway.IsLoopback).AllowAnyHeader().WithMethods("GET", "POST")));
var app = builder.Build();
var gw = new Gateway { Vendor = cfg["VendorName"] ?? "standinvendor",
    Basic = (cfg["IntegrationKey"] ?? "standin-key") + ":" + (cfg["IntegrationPassword"] ?? "standin-password") };
var script = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sagepay.js"));
Console.WriteLine($"Certificate {cert.Thumbprint}; sagepay.js integrity sha512-{Convert.ToBase64String(SHA512.HashData(script))}");

app.UseCors();
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (path.StartsWith("/api/v1/") && !path.StartsWith("/api/v1/card-identifiers") && !path.StartsWith("/api/v1/js/") &&
        !(auth.StartsWith("Basic ") && Gateway.Decode(auth[6..]) == gw.Basic))
    {
        await Gateway.Err(401, "1002", "Authentication failed").ExecuteAsync(ctx);
        return;
    }
    await next();
});

// The script is the sagepay.js file beside this program, not the card form script that Opayo
// hosts; the SHA-512 printed at start-up lets a page's integrity attribute match this file.
app.MapGet("/api/v1/js/sagepay.js", () => Results.Bytes(script, "application/javascript; charset=utf-8")).RequireCors("page");
app.MapMethods("/acs", ["GET", "POST"], (HttpRequest r) => Acs.HandleAsync(r, gw));

app.MapPost("/api/v1/merchant-session-keys", async (HttpRequest r) =>
{
    var b = await Gateway.BodyAsync(r);
    if (!string.Equals(Gateway.S(b["vendorName"])?.Trim(), gw.Vendor, StringComparison.OrdinalIgnoreCase))
        return Gateway.Err(422, "1011", "The vendorName is not known to this account", "vendorName");
    var m = new Msk { Key = Gateway.NewId(), Expiry = DateTime.UtcNow.AddSeconds(400) };
    lock (gw) gw.Msks[m.Key] = m;
    return Results.Json(new { merchantSessionKey = m.Key, expiry = Gateway.Iso(m.Expiry) }, Gateway.Raw, statusCode: 201);
});

app.MapPost("/api/v1/card-identifiers", async (HttpRequest r) =>
{
    var auth = r.Headers.Authorization.ToString();
    var key = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
    var d = (await Gateway.BodyAsync(r))["cardDetails"];
    string name = Gateway.S(d?["cardholderName"])?.Trim(), number = Regex.Replace(Gateway.S(d?["cardNumber"]) ?? "", @"[\s-]", ""),
        expiry = Gateway.S(d?["expiryDate"])?.Trim() ?? "", cvc = Gateway.S(d?["securityCode"])?.Trim() ?? "";
    var errors = new List<object>();
    if (string.IsNullOrEmpty(name))
        errors.Add(Gateway.E("1003", "The cardholder name is required", "cardDetails.cardholderName"));
    if (!Regex.IsMatch(number, @"^\d{12,19}$") || !Gateway.Luhn(number))
        errors.Add(Gateway.E("4002", "The card number is invalid", "cardDetails.cardNumber"));
    if (!Regex.IsMatch(expiry, @"^(0[1-9]|1[0-2])\d\d$"))
        errors.Add(Gateway.E("4003", "The expiry date must be MMYY", "cardDetails.expiryDate"));
    if (!Regex.IsMatch(cvc, @"^\d{3,4}$"))
        errors.Add(Gateway.E("4004", "The security code is invalid", "cardDetails.securityCode"));
    lock (gw)
    {
        if (!gw.Msks.TryGetValue(key, out var m) || m.Used || m.Expiry < DateTime.UtcNow)
            return Gateway.Err(401, "1001", "The merchant session key is unknown, expired or used");
        if (errors.Count > 0)
            return Results.Json(new { errors }, Gateway.Raw, statusCode: 422);
        // The card type comes only from the leading digits: 4 is Visa, 34 or 37 is American
        // Express, 2 or 5 is MasterCard, and every other number becomes Maestro, while the real
        // service recognises further card schemes.
        var c = new Card { Id = Gateway.NewId(), Msk = key, Until = m.Expiry, Name = name, Number = number, Expiry = expiry, Cvc = cvc,
            Type = number[0] == '4' ? "Visa" : number[..2] is "34" or "37" ? "AmericanExpress" : number[0] is '2' or '5' ? "MasterCard" : "Maestro" };
        gw.Cards[c.Id] = c;
        return Results.Json(new { cardIdentifier = c.Id, expiry = Gateway.Iso(c.Until), cardType = c.Type }, Gateway.Raw, statusCode: 201);
    }
}).RequireCors("page");

app.MapPost("/api/v1/transactions", async (HttpRequest r) =>
{
    var b = await Gateway.BodyAsync(r);
    var pm = b["paymentMethod"]?["card"];
    string type = Gateway.S(b["transactionType"]), key = Gateway.S(pm?["merchantSessionKey"]), cid = Gateway.S(pm?["cardIdentifier"]),
        code = Gateway.S(b["vendorTxCode"]), currency = Gateway.S(b["currency"]), notify = Gateway.S(b["strongCustomerAuthentication"]?["notificationURL"]);
    var amount = Gateway.L(b["amount"]);
    var now = DateTime.UtcNow;
    lock (gw)
    {
        // Only Payment and Deferred are accepted here, whereas the real API also takes other
        // transaction types such as Repeat and Refund.
        if (!(type is "Payment" or "Deferred"))
            return Gateway.Err(422, "1003", "The transactionType must be Payment or Deferred", "transactionType");
        if (key == null || !gw.Msks.TryGetValue(key, out var m) || m.Used || m.Expiry < now)
            return Gateway.Err(422, "1009", "The merchant session key is unknown, expired or used", "paymentMethod.card.merchantSessionKey");
        if (cid == null || !gw.Cards.TryGetValue(cid, out var card) || card.Msk != key)
            return Gateway.Err(422, "1010", "The card identifier does not belong to this merchant session key", "paymentMethod.card.cardIdentifier");
        if (string.IsNullOrWhiteSpace(code) || code.Length > 40)
            return Gateway.Err(422, "1003", "The vendorTxCode is required (at most 40 characters)", "vendorTxCode");
        if (gw.Txs.Values.Any(t => t.Code == code))
            return Gateway.Err(422, "3013", "The vendorTxCode has been used before", "vendorTxCode");
        if (!(amount > 0))
            return Gateway.Err(422, "1003", "The amount must be above zero", "amount");
        if (currency == null || !Regex.IsMatch(currency, "^[A-Z]{3}$"))
            return Gateway.Err(422, "1003", "The currency must be three letters", "currency");
        var challenge = string.Equals(card.Name, "CHALLENGE", StringComparison.OrdinalIgnoreCase) && Gateway.S(b["apply3DSecure"]) != "Disable";
        if (challenge && !Uri.TryCreate(notify, UriKind.Absolute, out _))
            return Gateway.Err(422, "1003", "The notificationURL is required", "strongCustomerAuthentication.notificationURL");
        m.Used = true;
        var tx = new Tx { Id = Gateway.NewId(), Type = type, Code = code, Amount = amount.Value, Currency = currency, Card = card, Notify = notify,
            Avs = Gateway.S(b["applyAvsCvcCheck"]) == "Disable" ? "NotChecked" : card.Cvc == "000" ? "AddressMatchOnly" : "AllMatched" };
        gw.Txs[tx.Id] = tx;
        if ((2000 + int.Parse(card.Expiry[2..])) * 12 + int.Parse(card.Expiry[..2]) < now.Year * 12 + now.Month)
            gw.Decline(tx, "NotAuthed", "2000", "The Authorisation was Declined by the bank.", null);
        else if (card.Cvc == "000")
            gw.Decline(tx, "Rejected", "2001", "The Authorisation was Rejected by the vendor rule-base.", null);
        else if (challenge)
        {
            tx.Pending = true;
            (tx.Status, tx.StatusCode, tx.Detail) = ("3DAuth", "2021", "Please redirect your customer to the ACSURL to complete the 3DS Transaction");
            tx.AcsUrl = $"https://{r.Host}/acs";
            tx.CReq = Gateway.B64u(new { messageType = "CReq", messageVersion = "2.1.0", transactionId = tx.Id });
            return Results.Json(gw.View(tx, false), Gateway.Raw, statusCode: 202);
        }
        else
            gw.Authorise(tx, Gateway.S(b["apply3DSecure"]) == "Disable" ? "NotChecked" : "Authenticated");
        return Results.Json(gw.View(tx, false), Gateway.Raw, statusCode: 201);
    }
});

app.MapPost("/api/v1/3ds-complete-challenge", async (HttpRequest r) =>
{
    var cres = Gateway.S((await Gateway.BodyAsync(r))["cRes"]);
    lock (gw)
    {
        var tx = gw.Txs.Values.FirstOrDefault(t => t.Cres != null && t.Cres == cres);
        if (tx == null)
            return Gateway.Err(422, "1003", "The cRes is not valid", "cRes");
        if (tx.Pending)
        {
            tx.Pending = false;
            if (JsonNode.Parse(Gateway.Decode(cres))?["transStatus"]?.ToString() == "Y")
                gw.Authorise(tx, "Authenticated");
            else
                gw.Decline(tx, "NotAuthed", "2007", "3D-Authentication failed. The cardholder could not be authenticated.", "NotAuthenticated");
        }
        return Results.Json(gw.View(tx, false), Gateway.Raw, statusCode: 201);
    }
});

app.MapGet("/api/v1/transactions/{id}", (string id) =>
{
    lock (gw)
        return gw.Txs.TryGetValue(id, out var tx) ? Results.Json(gw.View(tx, true), Gateway.Raw) : Gateway.Err(404, "1012", "Transaction not found");
});

app.MapPost("/api/v1/transactions/{id}/instructions", async (string id, HttpRequest r) =>
{
    var b = await Gateway.BodyAsync(r);
    var type = Gateway.S(b["instructionType"])?.ToLowerInvariant();
    var amount = Gateway.L(b["amount"]);
    lock (gw)
    {
        if (!gw.Txs.TryGetValue(id, out var t))
            return Gateway.Err(404, "1012", "Transaction not found");
        // The real API refunds by posting a Refund transaction and has void and cancel
        // instructions; this stub instead takes refund as an instruction and rejects any other
        // type, void and cancel included.
        if (!(type is "release" or "abort" or "refund"))
            return Gateway.Err(422, "1003", "The instructionType must be release, abort or refund", "instructionType");
        if (type != "abort" && !(amount > 0))
            return Gateway.Err(422, "1003", "The amount must be above zero", "amount");
        var (code, why) = type switch
        {
            _ when t.Status != "Ok" => ("1018", "The transaction is not authorised"),
            "release" when t.Type != "Deferred" || t.Released || t.Aborted => ("1018", "Only an open Deferred transaction can be released"),
            "release" when amount > t.Amount => ("1018", "The amount is over the authorised amount"),
            "abort" when t.Released => ("1017", "A released transaction cannot be aborted"),
            "abort" when t.Type != "Deferred" || t.Aborted => ("1018", "Only an open Deferred transaction can be aborted"),
            "refund" when t.Captured == 0 => ("1018", "Nothing has been captured on this transaction"),
            "refund" when amount > t.Captured - t.Refunded => ("1017", "The amount is over the amount left to refund"),
            _ => (null, null)
        };
        if (code != null)
            return Gateway.Err(403, code, why);
        if (type == "release") (t.Released, t.Captured) = (true, amount.Value);
        else if (type == "abort") t.Aborted = true;
        else t.Refunded += amount.Value;
        var date = Gateway.Iso(DateTime.UtcNow);
        t.Instructions.Add(new { instructionType = type, date, amount = type == "abort" ? null : amount });
        return Results.Json(new { instructionType = type, date }, Gateway.Raw, statusCode: 201);
    }
});

app.Run();

class Msk { public string Key; public DateTime Expiry; public bool Used; }

class Card { public string Id, Msk, Name, Number, Expiry, Cvc, Type; public DateTime Until; }

class Tx
{
    public string Id, Type, Code, Currency, Status, StatusCode, Detail, Notify, AcsUrl, CReq, Cres, ThreeDS, Avs, AuthCode;
    public long Amount, Captured, Refunded, Rrn;
    public bool Pending, Released, Aborted;
    public Card Card;
    public List<object> Instructions = new();
}

class Gateway
{
    public static readonly JsonSerializerOptions Raw = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    public string Vendor, Basic;
    public readonly Dictionary<string, Msk> Msks = new();
    public readonly Dictionary<string, Card> Cards = new();
    public readonly Dictionary<string, Tx> Txs = new();

    public void Authorise(Tx t, string threeDS)
    {
        (t.Status, t.StatusCode, t.Detail, t.ThreeDS) = ("Ok", "0000", "The Authorisation was Successful.", threeDS);
        t.AuthCode = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
        t.Rrn = RandomNumberGenerator.GetInt32(10000000, 99999999);
        t.Captured = t.Type == "Payment" ? t.Amount : 0;
    }

    public void Decline(Tx t, string status, string code, string detail, string threeDS)
    {
        (t.Status, t.StatusCode, t.Detail, t.ThreeDS) = (status, code, detail, threeDS);
        t.Rrn = RandomNumberGenerator.GetInt32(10000000, 99999999);
    }

    // The client reads "Status" and "StatusCode" as written (case-sensitive); the rest is camelCase.
    public object View(Tx t, bool withInstructions) => new
    {
        transactionId = t.Id, transactionType = t.Type, Status = t.Status, StatusCode = t.StatusCode, statusDetail = t.Detail,
        retrievalReference = t.Rrn == 0 ? (long?)null : t.Rrn, bankAuthorisationCode = t.AuthCode,
        paymentMethod = new { card = new { cardType = t.Card.Type, lastFourDigits = t.Card.Number[^4..], expiryDate = t.Card.Expiry } },
        amount = new { totalAmount = t.Amount, saleAmount = t.Amount, surchargeAmount = 0 }, currency = t.Currency,
        threeDSecure = t.ThreeDS == null ? null : new { status = t.ThreeDS },
        avsCvcCheck = t.Pending || t.Status == "NotAuthed" ? null : new { status = t.Avs },
        acsUrl = t.Pending ? t.AcsUrl : null, cReq = t.Pending ? t.CReq : null,
        instructions = withInstructions ? t.Instructions : null
    };

    public static IResult Err(int http, string code, string description, string property = null) => http is 422 or 403
        ? Results.Json(new { errors = new[] { E(code, description, property) } }, Raw, statusCode: http)
        : Results.Json(new { code, description }, Raw, statusCode: http);

    public static object E(string code, string description, string property) => new { code, description, property };

    public static async Task<JsonObject> BodyAsync(HttpRequest r)
    {
        try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject ?? new(); }
        catch (JsonException) { return new(); }
    }

    public static string S(JsonNode n) => n is JsonValue v && v.TryGetValue(out string s) ? s : null;

    public static long? L(JsonNode n) => n is JsonValue v && v.TryGetValue(out long l) ? l : null;

    public static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();

    public static string Iso(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    public static string B64u(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Decode(string b64)
    {
        try
        {
            var s = b64.Replace('-', '+').Replace('_', '/');
            return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
        }
        catch (FormatException) { return ""; }
    }

    public static bool Luhn(string n)
    {
        var sum = 0;
        for (var i = 0; i < n.Length; i++)
        {
            var d = n[n.Length - 1 - i] - '0';
            if (i % 2 == 1 && (d *= 2) > 9) d -= 9;
            sum += d;
        }
        return sum % 10 == 0;
    }

    public static bool IsLoopback(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var u) && (u.IsLoopback || u.Host == "localhost");

    /// <summary>
    /// The certificate is self-signed, made anew at each start and valid for 30 days, unlike the
    /// real service's certificate from a public authority, so clients must trust it themselves, for
    /// example from the PEM written to CertFile.
    /// </summary>
    public static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=Opayo gateway stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddIpAddress(IPAddress.IPv6Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
