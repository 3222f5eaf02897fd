/*
 * Sends authenticated JSON requests to the Opayo REST gateway and turns the answers into typed
 * responses or OpayoApiException. Each public call first checks the credentials with
 * EnsureComplete, builds the URL from BaseUrl plus a relative path, serializes its body with the
 * shared Json settings, and sends through ExecuteAsync, either directly or through
 * ExecuteWithRetryAsync. Transaction-shaped answers go through ValidateTransactionAsync, which
 * accepts any body carrying Status and StatusCode even on a non-2xx status. Other failures become
 * exceptions built by BuildExceptionAsync. Debug traces go to ZENDATRALogger only when
 * showDebugInfo is set, and error lines go to ILogger.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.OpayoPayment.Domain;
using MelveVo.Plugin.Payments.OpayoPayment.Domain.Api;
using MelveVo.Plugin.Payments.OpayoPayment.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.OpayoPayment.Services;

public class OpayoApiClient : IOpayoApiClient
{
    /// <summary>
    /// Shared by serialization and every ToObject call: null properties are left out of request
    /// bodies, and date-like strings stay raw text instead of becoming DateTime values.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
        Formatting = Formatting.None
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Copied once in the constructor, so a later settings change does not reach an existing
    /// instance.
    /// </summary>
    private readonly bool _debugLog;
    private readonly ZENDATRALogger _zendatraLogger;
    public OpayoApiClient(IHttpClientFactory httpClientFactory,
                                ILogger logger,
                                OpayoPaymentSettings opayoPaymentSettings,
                                ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _debugLog = opayoPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Does nothing unless debug output is enabled and a ZENDATRALogger was supplied.
    /// </summary>
    private async Task DebugAsync(string message)
    {
        if (_debugLog && _zendatraLogger is not null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Runs before any network call and throws with HttpStatus 401 and Code "1004", so callers can
    /// handle missing credentials the same way as a rejected authentication.
    /// </summary>
    private static void EnsureComplete(OpayoCredentials credentials)
    {
        if (credentials is null || !credentials.IsComplete)
            throw new OpayoApiException("Opayo credentials are incomplete.")
            {
                HttpStatus = 401,
                Code = "1004",
                Description = "Opayo credentials are incomplete."
            };
    }

    /// <summary>
    /// Trailing slashes and whitespace are stripped from BaseUrl and none is added back. The
    /// relative path must therefore start with '/': a base ending in "/v1/" with "/transactions"
    /// gives ".../v1/transactions".
    /// </summary>
    private static string Url(OpayoCredentials credentials, string relativePath)
    {
        return credentials.BaseUrl.Trim().TrimEnd('/') + relativePath;
    }

    /// <summary>
    /// The template needs a {0} placeholder. The id is trimmed and percent-escaped, so characters
    /// such as '/' or spaces stay inside one path segment, and a null id becomes an empty segment.
    /// </summary>
    private static string WithTransactionId(string template, string transactionId)
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, template,
            Uri.EscapeDataString((transactionId ?? "").Trim()));
    }

    // -------- Generic transport -------------------------------------

    private async Task<RawAnswer> ExecuteAsync(HttpMethod method, string url,
        OpayoCredentials credentials, string json, int timeoutSeconds)
    {
        // The request body is logged only for non-GET calls, and only after MaskForLog has
        // processed it.
        if (_debugLog)
            await DebugAsync(FormattableString.Invariant(
                $"Opayo -> {method} {url} (vendor={credentials.VendorName}, mode={credentials.Mode})") +
                (method != HttpMethod.Get ? Environment.NewLine + OpayoTextHelper.MaskForLog(json) : ""));

        try
        {
            // The client comes from the factory and is not disposed here, because the factory
            // manages the underlying handlers.
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var request = new HttpRequestMessage(method, url);

            // HTTP Basic with the integration key as the user name and the integration password as the password.
            var pair = credentials.IntegrationKey.Trim() + ":" + credentials.IntegrationPassword.Trim();
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("User-Agent", OpayoDefaults.UserAgent);

            // GET requests carry no content, and a null body on any other method is sent as "{}".
            if (method != HttpMethod.Get)
                request.Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json");

            // Math.Max keeps the timeout at least one second. A zero timeout would cancel at once,
            // and a negative one would make TimeSpan or the token source throw.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)));

            // The same token also bounds the body read below, so the timeout covers the whole
            // exchange, not just the headers.
            using var answer = await client.SendAsync(request, cts.Token);

            // Non-2xx statuses are returned here rather than thrown, and each caller decides what
            // a given status means.
            var raw = new RawAnswer
            {
                HttpStatus = (int)answer.StatusCode,
                Body = answer.Content is null ? "" : await answer.Content.ReadAsStringAsync(cts.Token)
            };

            if (_debugLog)
                await DebugAsync(FormattableString.Invariant($"Opayo <- {method} {url}: HTTP {raw.HttpStatus}{Environment.NewLine}{OpayoTextHelper.ShortenBody(OpayoTextHelper.MaskForLog(raw.Body))}"));

            return raw;
        }
        catch (Exception ex)
        {
            // Cancellation by the timeout token surfaces as OperationCanceledException, which
            // includes TaskCanceledException. Any other exception caught here is reported as a
            // plain transport failure.
            var timeout = ex is OperationCanceledException;
            var message = timeout
                ? FormattableString.Invariant($"Opayo request timed out after {timeoutSeconds}s.")
                : "Opayo request failed: " + ex.Message;
            if (_debugLog)
                await DebugAsync(FormattableString.Invariant($"Opayo !! {method} {url}: {message}"));
            // The original exception is kept as the inner exception, and IsTransport is what
            // ExecuteWithRetryAsync filters on.
            throw new OpayoApiException(message, ex) { IsTransport = true, IsTimeout = timeout };
        }
    }

    /// <summary>Retries once after a transport failure (timeout/network), or else once after an HTTP 5xx response.</summary>
    private async Task<RawAnswer> ExecuteWithRetryAsync(HttpMethod method, string url,
        OpayoCredentials credentials, string json, int timeoutSeconds)
    {
        // There are at most two attempts. If the first fails in transport, the second attempt's
        // result is returned as is, even if it is a 5xx, and a second transport failure
        // propagates. Only the merchant session key and transaction lookup calls use this path.
        RawAnswer answer;
        try
        {
            answer = await ExecuteAsync(method, url, credentials, json, timeoutSeconds);
        }
        catch (OpayoApiException ex) when (ex.IsTransport)
        {
            await Task.Delay(1000);
            return await ExecuteAsync(method, url, credentials, json, timeoutSeconds);
        }

        // Example: a 503 followed by a 200 returns the 200, while two 503s return the second 503
        // to the caller.
        if (answer.HttpStatus >= 500)
        {
            await Task.Delay(1000);
            answer = await ExecuteAsync(method, url, credentials, json, timeoutSeconds);
        }

        return answer;
    }

    private static bool IsSuccess(RawAnswer answer)
    {
        return answer.HttpStatus >= 200 && answer.HttpStatus < 300;
    }

    /// <summary>
    /// Returns null for a blank body, for invalid JSON, and for valid JSON whose top level is not
    /// an object, such as an array.
    /// </summary>
    private static JObject ParseObject(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            // Date parsing is turned off here too, matching the Json settings, so date strings are
            // not reformatted before mapping.
            var reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None };
            using (reader)
                return JToken.ReadFrom(reader) as JObject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a transaction-shaped response; returns null unless the body is a JSON object that carries
    /// both a Status and a StatusCode.
    /// </summary>
    private static OpayoTransactionResponse TryParseTransaction(RawAnswer answer)
    {
        var o = ParseObject(answer.Body);

        if (o is null)
            return null;

        var status = o.Value<string>("Status");
        // StatusCode is read through ToString, so it is accepted whether the gateway sends it as a
        // number or as a string.
        var code = o["StatusCode"]?.ToString();

        if (string.IsNullOrWhiteSpace(status) || string.IsNullOrWhiteSpace(code)) return null;

        var parsed = o.ToObject<OpayoTransactionResponse>(JsonSerializer.Create(Json));
        // HttpStatus does not come from the body; it is copied from the transport answer.
        if (parsed is not null) parsed.HttpStatus = answer.HttpStatus;
        return parsed;
    }

    /// <summary>
    /// Only the first entry of an "errors" array is used. Otherwise the whole object is mapped as a
    /// single error, and any mapping failure is swallowed so that the status-based fallback text
    /// applies.
    /// </summary>
    private async Task<OpayoApiException> BuildExceptionAsync(RawAnswer answer, string operation, bool log = true)
    {
        OpayoError error = null;

        var o = ParseObject(answer.Body);
        if (o is not null)
        {
            // Opayo error bodies are a JSON array ("errors": [ {...} ]), but tolerate an object too.
            try
            {
                if (o["errors"] is JArray arr && arr.Count > 0 && arr[0] is JObject first)
                    error = first.ToObject<OpayoError>(JsonSerializer.Create(Json));
                else
                    error = o.ToObject<OpayoError>(JsonSerializer.Create(Json));
            }
            catch { error = null; }
        }

        var description = error?.Description;
        // The fallback also covers success statuses. For example, a 200 whose body lacks a
        // merchant session key yields "Unexpected empty response from Opayo."
        if (string.IsNullOrWhiteSpace(description))
            description = answer.HttpStatus switch
            {
                401 => "Authentication failed (check the integration key/password).",
                403 => "The operation is not allowed for this account/transaction, or the gateway rejected the request.",
                404 => "The transaction or object was not found.",
                _ => answer.HttpStatus >= 200 && answer.HttpStatus < 300 ? "Unexpected empty response from Opayo." : FormattableString.Invariant($"HTTP {answer.HttpStatus}")
            };

        // RawBody is masked and shortened before it is stored, so the exception never carries the
        // full unmasked body.
        var ex = new OpayoApiException(FormattableString.Invariant($"HTTP {answer.HttpStatus}: {description}"))
        {
            HttpStatus = answer.HttpStatus,
            Code = error?.Code,
            Description = description,
            Property = error?.Property,
            RawBody = OpayoTextHelper.ShortenBody(OpayoTextHelper.MaskForLog(answer.Body))
        };

        // Passing log: false returns the exception without writing an error line.
        if (log)
        {
            var line = "Opayo " + operation + ": " + ex.ToShortText();
            if (answer.HttpStatus == 401)
                line += " (check the Integration Key/Password below).";

            await _logger.ErrorAsync(line);
        }
        return ex;
    }

    private async Task<OpayoTransactionResponse> ValidateTransactionAsync(RawAnswer answer, string operation)
    {
        var response = TryParseTransaction(answer);

        // An exception is thrown only when the body is not transaction-shaped, that is, when it
        // lacks Status or StatusCode.
        if (response is null)
            throw await BuildExceptionAsync(answer, operation);

        // A non-2xx answer that still carries Status and StatusCode is logged and then returned to
        // the caller rather than thrown, so callers must inspect Status themselves.
        if (!IsSuccess(answer))
            await _logger.ErrorAsync(FormattableString.Invariant($"Opayo {operation}: HTTP {answer.HttpStatus} {response.Status}, {response.StatusCode}, {response.StatusDetail}"));

        return response;
    }

    private static string Serialize(object value)
    {
        return JsonConvert.SerializeObject(value, Json);
    }

    // -------- Calls --------------------------------------------------

    public virtual async Task<OpayoMerchantSessionKeyResponse> CreateMerchantSessionKeyAsync(OpayoCredentials credentials)
    {
        EnsureComplete(credentials);
        var url = Url(credentials, OpayoDefaults.MerchantSessionKeysPath);
        var json = Serialize(new OpayoMerchantSessionKeyRequest { VendorName = credentials.VendorName.Trim() });

        // This POST goes through the retry path, so after a 5xx or a transport failure it may be
        // sent twice.
        var answer = await ExecuteWithRetryAsync(HttpMethod.Post, url, credentials, json, OpayoDefaults.DefaultTimeoutSeconds);

        // Two distinct failures are reported: a non-2xx status, or a 2xx body that has no usable
        // MerchantSessionKey.
        if (!IsSuccess(answer))
            throw await BuildExceptionAsync(answer, $"merchant session key ({credentials.Mode}/{credentials.VendorName})");

        var parsed = ParseObject(answer.Body)?.ToObject<OpayoMerchantSessionKeyResponse>(JsonSerializer.Create(Json));
        if (parsed is null || string.IsNullOrWhiteSpace(parsed.MerchantSessionKey))
            throw await BuildExceptionAsync(answer, "merchant session key");

        return parsed;
    }

    public virtual async Task<OpayoTransactionResponse> CreateTransactionAsync(OpayoCredentials credentials,
        OpayoTransactionRequest request)
    {
        EnsureComplete(credentials);
        ArgumentNullException.ThrowIfNull(request);
        var url = Url(credentials, OpayoDefaults.TransactionsPath);

        // Create-transaction calls use the (longer) transaction timeout and are sent only once.
        var answer = await ExecuteAsync(HttpMethod.Post, url, credentials, Serialize(request), OpayoDefaults.TransactionTimeoutSeconds);

        // The type and VendorTxCode label identifies the transaction in any error log line.
        return await ValidateTransactionAsync(answer, $"{request.TransactionType} {request.VendorTxCode}");
    }

    public virtual async Task<OpayoTransactionResponse> CreateRefundAsync(OpayoCredentials credentials,
        OpayoRefundRequest request)
    {
        EnsureComplete(credentials);
        ArgumentNullException.ThrowIfNull(request);
        var url = Url(credentials, OpayoDefaults.TransactionsPath);

        // Refunds follow the same single-attempt path as transaction creation, with the longer
        // timeout.
        var answer = await ExecuteAsync(HttpMethod.Post, url, credentials, Serialize(request), OpayoDefaults.TransactionTimeoutSeconds);

        return await ValidateTransactionAsync(answer, $"Refund {request.VendorTxCode} against {request.ReferenceTransactionId}");
    }

    public virtual async Task<OpayoTransactionResponse> CompleteThreeDSChallengeAsync(OpayoCredentials credentials,
        string transactionId, string cRes)
    {
        EnsureComplete(credentials);
        // The transaction id is escaped into the challenge path, and the CRes value is sent
        // unchanged in the body.
        var url = Url(credentials, WithTransactionId(OpayoDefaults.ThreeDSChallengePath, transactionId));
        var json = Serialize(new OpayoThreeDSChallengeRequest { CRes = cRes });

        var answer = await ExecuteAsync(HttpMethod.Post, url, credentials, json, OpayoDefaults.TransactionTimeoutSeconds);

        return await ValidateTransactionAsync(answer, $"3DS challenge {transactionId}");
    }

    public virtual async Task<OpayoTransactionResponse> GetTransactionAsync(OpayoCredentials credentials,
        string transactionId)
    {
        // A blank id returns null without checking the credentials or sending any request.
        if (string.IsNullOrWhiteSpace(transactionId))
            return null;

        EnsureComplete(credentials);
        var url = Url(credentials, WithTransactionId(OpayoDefaults.TransactionPath, transactionId));

        var answer = await ExecuteWithRetryAsync(HttpMethod.Get, url, credentials, null, OpayoDefaults.DefaultTimeoutSeconds);

        // A 404 is answered with null before validation, so a missing transaction produces neither
        // an exception nor a log line.
        if (answer.HttpStatus == 404)
            return null;

        return await ValidateTransactionAsync(answer, $"transaction details {transactionId}");
    }

    // A 403 (instruction not permitted for this account/transaction) is thrown without being logged.
    public virtual async Task<OpayoInstructionResponse> CreateInstructionAsync(OpayoCredentials credentials,
        string transactionId, string instructionType, long? amount)
    {
        EnsureComplete(credentials);
        var url = Url(credentials, WithTransactionId(OpayoDefaults.InstructionsPath, transactionId));
        var json = Serialize(new OpayoInstructionRequest { InstructionType = instructionType, Amount = amount });

        // Instructions are sent once and use the default timeout, not the transaction timeout.
        var answer = await ExecuteAsync(HttpMethod.Post, url, credentials, json, OpayoDefaults.DefaultTimeoutSeconds);

        if (!IsSuccess(answer))
            throw await BuildExceptionAsync(answer, $"Instruction {instructionType} on {transactionId}", log: answer.HttpStatus != 403);

        // A successful answer with an empty or non-object body still yields a response, carrying
        // only the requested instruction type.
        return ParseObject(answer.Body)?.ToObject<OpayoInstructionResponse>(JsonSerializer.Create(Json)) ?? new OpayoInstructionResponse { InstructionType = instructionType };
    }

    /// <summary>
    /// Holds the status and the body text before any interpretation. Body is an empty string when
    /// the answer has no content.
    /// </summary>
    private sealed class RawAnswer
    {
        public int HttpStatus { get; set; }

        public string Body { get; set; }
    }
}
