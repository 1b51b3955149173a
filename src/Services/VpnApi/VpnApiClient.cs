/*
 * Sends signed POST requests to the VPN backend and turns the replies into typed results. Each
 * call resolves an endpoint URL, mostly through DynamicDomainManager, and builds a JSON body with
 * the encoded vendor id and the app version. It signs the body with a timestamp, a nonce and an
 * auth token, adding a body HMAC when an EncryptionService is present, then posts it and returns a
 * typed response, null, an email result or an exception, depending on the method. Transport
 * outcomes go to _config.DomainManager through OnApiSuccess and OnApiFailure with a layer such as
 * tls, dns, connect or timeout. The /main and /check_app_version paths read headers and body under
 * one shared deadline and tag failures with the phase through ProblemDiagnosticContext.
 * MakeRequestAsync is the generic path behind the key, server change and cancellation calls, and
 * it is the only path that checks a response HMAC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.Avatar;
using TalriRia.Services.ClientEnvironment;
using TalriRia.Services.Email;
using TalriRia.Services.LogShip;
using TalriRia.Services.Security;

namespace TalriRia.Services.VpnApi;

public partial class VpnApiClient
{
    /// <summary>
    /// Injected client used by every instance call here. The constructor sets its Timeout to 15
    /// seconds, and CreateApiRequestBudget reuses that value as the deadline for a whole request.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ApiConfig _config;
    /// <summary>
    /// Supplies the three signing steps every request uses: EncodeDeviceData for the vendor id,
    /// GenerateNonce, and ComputeAuth over the exact body text, timestamp and nonce.
    /// </summary>
    private readonly CryptoService _crypto;
    /// <summary>
    /// Source of the vendor id that is encoded into every request body. PostSignedAsync returns
    /// null when it is empty.
    /// </summary>
    private readonly HardwareIdService _hwIdService;
    private readonly FileLogger _logger;
    /// <summary>
    /// Optional. When null, no request carries the X-Request-HMAC header and MakeRequestAsync skips
    /// the response HMAC check entirely.
    /// </summary>
    private readonly EncryptionService? _encryptionService;

    /// <summary>
    /// Process-wide client handed out by GetSharedHttpClient, separate from the injected
    /// _httpClient. Requests pass through DeviceClockCheckHandler first, and every server
    /// certificate is given to DeviceClockCheck.ObserveServerCertificate, whose return value
    /// decides whether the TLS handshake goes on.
    /// </summary>
    private static readonly HttpClient _sharedHttpClient = new HttpClient(new DeviceClockCheckHandler(
        new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = DeviceClockCheck.ObserveServerCertificate
        }));

    /// <summary>Header carrying the HMAC of the request body.</summary>
    private const string HmacHeaderName = "X-Request-HMAC";

    internal const bool EmailNoCodeOk = false;

    /// <summary>
    /// Sends the base64 image under the key image to the avatar_set endpoint through
    /// PostAvatarAsync.
    /// </summary>
    public Task<AvatarResponse> AvatarSetAsync(string imageBase64, CancellationToken ct = default)
        => PostAvatarAsync("avatar_set",
            new() { ["image"] = imageBase64 }, ct);

    /// <summary>
    /// Asks avatar_get for the current avatar with an empty field set.
    /// </summary>
    public Task<AvatarResponse> AvatarGetAsync(CancellationToken ct = default)
        => PostAvatarAsync("avatar_get", new(), ct);

    /// <summary>
    /// Asks avatar_delete to remove the avatar with an empty field set.
    /// </summary>
    public Task<AvatarResponse> AvatarDeleteAsync(CancellationToken ct = default)
        => PostAvatarAsync("avatar_delete", new(), ct);

    /// <summary>
    /// Signed POST for a client log/diagnostics path. The JSON carries the client's own vendor_id and
    /// version_info plus the caller's fields. When <paramref name="baseUrlOverride"/> is set, the
    /// request goes to it instead of the current domain, and the outcome does not feed the domain
    /// manager's success/failure counters.
    /// </summary>
    public async Task<LogHttpReply> PostSignedAsync(string path, IReadOnlyDictionary<string, object> fields,
        CancellationToken ct, string? baseUrlOverride = null)
    {
        // Declared outside the try so the network catch can report the host. It stays null if the
        // endpoint lookup itself throws, and then no failure is reported.
        string? url = null;
        // Leading slashes are stripped, so "/diag" and "diag" resolve to the same endpoint name,
        // which is used both in the URL and in the log lines.
        var name = path.TrimStart('/');
        try
        {
            // With an override the URL is plain concatenation, so the override must end with its
            // own separator: ".../api/" plus "diag" gives ".../api/diag".
            url = string.IsNullOrEmpty(baseUrlOverride)
                ? await DynamicDomainManager.Instance.GetEndpointUrlAsync(name)
                : baseUrlOverride + name;

            var vendorId = _hwIdService.GetVendorId();
            // A missing vendor id ends the call before any network traffic, with the same null a
            // network failure would give.
            if (string.IsNullOrEmpty(vendorId)) return null;

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var payload = new Dictionary<string, object>
            {
                ["vendor_id"] = _crypto.EncodeDeviceData(vendorId, _config.AESKey),
                ["version_info"] = version != null
                    ? $"{version.Major}.{version.Minor}.{version.Build}"
                    : "1.0.0"
            };
            // Caller fields are copied last, so a caller key named vendor_id or version_info
            // replaces the common value.
            foreach (var f in fields) payload[f.Key] = f.Value;
            // Serialised with default options rather than _jsonOptions, so the dictionary keys
            // reach the server exactly as written.
            var bodyJson = JsonSerializer.Serialize(payload);

            // The timestamp is in Unix seconds. The auth token covers this exact body string,
            // timestamp and nonce, so the body must not change after ComputeAuth runs.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };
            // Header slots 1 to 3 carry the auth token, timestamp and nonce, and slot 4 carries a
            // fixed client identifier string.
            request.Headers.Add(RequestHelper.GetHeader(1), authToken);
            request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            request.Headers.Add(RequestHelper.GetHeader(3), nonce);
            request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");
            // The HMAC header is optional. If computing it throws, the request still goes out
            // without it.
            if (_encryptionService != null)
            {
                try
                {
                    request.Headers.Add(HmacHeaderName,
                        Convert.ToBase64String(_encryptionService.ComputeHmac(Encoding.UTF8.GetBytes(bodyJson))));
                }
                catch { }
            }

            // Only transport problems throw here, so any HTTP status, including 4xx and 5xx,
            // counts as a success for the domain manager.
            using var response = await _httpClient.SendAsync(request, ct);
            // Only calls without an override feed the domain manager.
            if (string.IsNullOrEmpty(baseUrlOverride)) _config.DomainManager.OnApiSuccess(url);
            // The body is read as raw bytes and decoded as UTF-8, whatever charset the response
            // declares.
            var raw = Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync(ct));
            var httpStatus = (int)response.StatusCode;
            _logger.LogInfo("VpnApiClient", $"/{name}: http={httpStatus} sent={bodyJson.Length}B reply={raw.Length}B");
            // The reply text is capped at 4096 characters. A 10000-character body is returned as
            // its first 4096 characters, while the log line still shows the full length.
            return new LogHttpReply(httpStatus, raw.Length > 4096 ? raw[..4096] : raw);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            if (url != null && string.IsNullOrEmpty(baseUrlOverride))
                _config.DomainManager.OnApiFailure(url,
                    ex is OperationCanceledException ? "timeout" : "connect");
            _logger.LogWarning("VpnApiClient", $"/{name}: network failure ({ex.GetType().Name})");
            return null;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with its stack and also ends in null, so callers only
            // ever see a reply or null from the try block.
            _logger.LogError("VpnApiClient", $"/{name}: unexpected failure", ex);
            return null;
        }
    }

    /// <summary>
    /// Returns the same static instance on every call.
    /// </summary>
    public static HttpClient GetSharedHttpClient()
    {
        return _sharedHttpClient;
    }

    /// <summary>
    /// CamelCase names for writing, case-insensitive names for reading, and numbers accepted as
    /// JSON strings, so "result":"200" still fills an int property. The typed request and response
    /// methods use these options; PostSignedAsync and PostEmailAsync do not.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// The encryption service is optional. Without it, requests carry no body HMAC and responses
    /// are not verified.
    /// </summary>
    public VpnApiClient(HttpClient httpClient, ApiConfig config, CryptoService crypto,
        HardwareIdService hwIdService, FileLogger logger, EncryptionService? encryptionService = null)
    {
        _httpClient = httpClient;
        // The client is shared: once it has sent a request its Timeout can no longer be set, so a
        // second VpnApiClient leaves the value that the first one set in place.
        if (_httpClient.Timeout != TimeSpan.FromSeconds(15)) _httpClient.Timeout = TimeSpan.FromSeconds(15);
        _config = config;
        _crypto = crypto;
        _hwIdService = hwIdService;
        _logger = logger;
        _encryptionService = encryptionService;
    }

    /// <summary>
    /// Resolves the /main URL and delegates to MakeMainRequestAsync. cancellationIsTimeout only
    /// changes how a caller cancellation is reported to the domain manager. Every failure is
    /// logged, tagged with the host and rethrown unchanged.
    /// </summary>
    public async Task<MainResponse> GetMainAsync(CancellationToken ct = default, bool cancellationIsTimeout = false)
    {
        _logger.LogInfo("VpnApiClient", "Calling /main endpoint");

        string? requestUrl = null;
        try
        {
            var url = await DynamicDomainManager.Instance.GetMainEndpointAsync();
            // Kept outside the try so the catch can attach it. It is still null when the endpoint
            // lookup itself fails.
            requestUrl = url;
            var response = await MakeMainRequestAsync(url, ct, cancellationIsTimeout);
            _logger.LogInfo("VpnApiClient", $"/main request successful (Sub: {response.Sub})");
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", "/main request failed", ex);
            // Attaches the host to the same exception object before the rethrow, so handlers
            // further up can read which host failed.
            ProblemDiagnosticContext.AttachApiHost(ex, requestUrl);
            throw;
        }
    }

    /// <summary>
    /// Fetches the rule lists together with their version. Returns null on any failure.
    /// </summary>
    public async Task<ServiceListsResponse?> FetchServiceListsAsync(CancellationToken ct = default)
    {
        _logger.LogInfo("VpnApiClient", "Calling /service_lists endpoint");
        try
        {
            // Uses only the client timeout and the caller token. No result here feeds the domain
            // manager's success or failure counters.
            var url = await DynamicDomainManager.Instance.GetServiceListsEndpointAsync();
            var vendorId = _hwIdService.GetVendorId();
            var encryptedDeviceData = _crypto.EncodeDeviceData(vendorId, _config.AESKey);
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionInfo = version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "1.0.0";
            var requestData = new EncryptedRequest { VendorId = encryptedDeviceData, VersionInfo = versionInfo };
            // Body carries the encoded vendor id and version only, serialised with _jsonOptions so
            // property names are camelCase.
            var bodyJson = JsonSerializer.Serialize(requestData, _jsonOptions);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };
            request.Headers.Add(RequestHelper.GetHeader(1), authToken);
            request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            request.Headers.Add(RequestHelper.GetHeader(3), nonce);
            request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");
            if (_encryptionService != null)
            {
                try
                {
                    var hmac = _encryptionService.ComputeHmac(Encoding.UTF8.GetBytes(bodyJson));
                    request.Headers.Add(HmacHeaderName, Convert.ToBase64String(hmac));
                }
                catch { }
            }

            using var httpResponse = await _httpClient.SendAsync(request, ct);
            var responseBody = await httpResponse.Content.ReadAsStringAsync(ct);
            // The body is read before the status check, but on a non-success status only the code
            // is logged and null is returned.
            if (!httpResponse.IsSuccessStatusCode)
            {
                _logger.LogError("VpnApiClient", $"/service_lists HTTP {(int)httpResponse.StatusCode}");
                return null;
            }
            // Deserialize can still return null, for a literal JSON null body. Exceptions,
            // including parse errors and cancellation, are logged and also turned into null.
            return JsonSerializer.Deserialize<ServiceListsResponse>(responseBody, _jsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", "/service_lists request failed", ex);
            return null;
        }
    }

    public async Task<GetKeyResponse> GetKeyAsync(CancellationToken ct = default)
    {
        _logger.LogInfo("VpnApiClient", "Calling /getkey endpoint");
        try
        {
            // Despite its name this holds the full endpoint URL, which is why isFullUrl is true
            // below.
            var rawResponse = await DynamicDomainManager.Instance.GetKeyEndpointAsync();
            var response = await MakeRequestAsync<GetKeyResponse>(rawResponse, isFullUrl: true, ct: ct);
            // A 2xx reply can still carry an error result. It becomes an ApiException that carries
            // the server's result code, title and message.
            if (response.IsError())
            {
                var message = response.GetErrorMessage();
                _logger.LogError("VpnApiClient", $"/getkey returned error: {message}");
                throw new ApiException(message)
                {
                    StatusCode = response.Result,
                    Title = response.Title,
                    ApiMessage = response.Message
                };
            }
            _logger.LogInfo("VpnApiClient", $"/getkey request successful (KeyData length: {response.KeyData?.Length ?? 0} bytes)");
            return response;
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", "/getkey request failed", ex);
            throw;
        }
    }

    public async Task<ChangeServerResponse> ChangeServerAsync(CancellationToken ct = default)
    {
        _logger.LogInfo("VpnApiClient", "Calling /change_server endpoint");
        try
        {
            // Full endpoint URL from the domain manager, passed with isFullUrl true.
            var rawResponse = await DynamicDomainManager.Instance.GetChangeServerEndpointAsync();
            var response = await MakeRequestAsync<ChangeServerResponse>(rawResponse, isFullUrl: true, ct: ct);
            // Same rule as /getkey: an error result in a parsed reply is raised as an ApiException
            // that carries the server fields.
            if (response.IsError())
            {
                var message = response.GetErrorMessage();
                _logger.LogError("VpnApiClient", $"/change_server returned error: {message}");
                throw new ApiException(message)
                {
                    StatusCode = response.Result,
                    Title = response.Title,
                    ApiMessage = response.Message
                };
            }
            _logger.LogInfo("VpnApiClient", $"/change_server request successful (KeyData length: {response.KeyData?.Length ?? 0} bytes)");
            return response;
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", "/change_server request failed", ex);
            throw;
        }
    }

    public async Task<CancelSubscriptionResponse> CancelSubscriptionAsync(CancellationToken ct = default)
    {
        _logger.LogInfo("VpnApiClient", "Calling /cancel_sub_api endpoint");
        try
        {
            // Unlike /getkey and /change_server, the parsed reply is not checked with IsError, so
            // the caller must inspect Result itself.
            var url = await DynamicDomainManager.Instance.GetCancelSubscriptionEndpointAsync();
            var response = await MakeRequestAsync<CancelSubscriptionResponse>(url, isFullUrl: true, ct: ct);
            _logger.LogInfo("VpnApiClient", $"/cancel_sub_api response: result={response.Result}");
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", "/cancel_sub_api request failed", ex);
            throw;
        }
    }

    /// <summary>
    /// Fixed name used only in log text. The request URL comes from
    /// GetCheckAppVersionEndpointAsync.
    /// </summary>
    private static string GetVersionedEndpointName()
    {
        return "check_app_version";
    }

    public async Task<CheckAppVersionResponse> CheckAppVersionAsync(CancellationToken ct = default)
    {
        var endpointName = GetVersionedEndpointName();
        _logger.LogInfo("VpnApiClient", $"Calling /{endpointName} endpoint");

        string? requestUrl = null;
        try
        {
            var url = await DynamicDomainManager.Instance.GetCheckAppVersionEndpointAsync();
            requestUrl = url;
            // MakeCheckAppVersionRequestAsync falls back to an empty response object when the body
            // deserialises to null.
            var response = await MakeCheckAppVersionRequestAsync(url, ct);
            _logger.LogInfo("VpnApiClient", $"/{endpointName} request successful");
            // Update details are logged only when the reply carries an Update block.
            if (response?.Update != null)
            {
                _logger.LogInfo("VpnApiClient", $"Update info: Title='{response.Update.UpdateTitle}', Type='{response.Update.UpdateType}', Link='{response.Update.UpdateLink}'");
            }
            else
                _logger.LogInfo("VpnApiClient", $"/{endpointName}: no update info returned");

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", $"/{endpointName} request failed", ex);
            // The host is attached to the exception before the rethrow, as in GetMainAsync.
            ProblemDiagnosticContext.AttachApiHost(ex, requestUrl);
            throw;
        }
    }

    private async Task<CheckAppVersionResponse> MakeCheckAppVersionRequestAsync(string url, CancellationToken ct)
    {
        // Builds the same signed body as the other endpoints: encoded vendor id plus a
        // Major.Minor.Build version.
        var vendorId = _hwIdService.GetVendorId();
        var encryptedDeviceData = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var versionInfo = version != null
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "1.0.0";

        var requestData = new EncryptedRequest
        {
            VendorId = encryptedDeviceData,
            VersionInfo = versionInfo
        };

        var bodyJson = JsonSerializer.Serialize(requestData, _jsonOptions);

        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = _crypto.GenerateNonce();
        var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
        };

        request.Headers.Add(RequestHelper.GetHeader(1), authToken);
        request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
        request.Headers.Add(RequestHelper.GetHeader(3), nonce);
        request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

        if (_encryptionService != null)
        {
            try
            {
                var payloadBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
                var hmac = _encryptionService.ComputeHmac(payloadBytes);
                var hmacBase64 = Convert.ToBase64String(hmac);
                request.Headers.Add(HmacHeaderName, hmacBase64);
            }
            catch
            {
            }
        }

        // Headers and body share one deadline derived from the client timeout.
        using var requestBudget = CreateApiRequestBudget(ct);

        // The budget is linked to the caller token, so this throws at once if the caller already
        // cancelled. Because it sits before the try, nothing is reported to the domain manager in
        // that case.
        requestBudget.Token.ThrowIfCancellationRequested();
        HttpResponseMessage httpResponse;
        try
        {
            // ResponseHeadersRead makes SendAsync return once headers arrive. The body is read
            // later under the same budget token, so one deadline covers both steps.
            httpResponse = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, requestBudget.Token);
        }
        catch (HttpRequestException headerException)
        {
            // Tags the exception with the connect_headers phase before the layer is worked out for
            // the domain manager.
            ProblemDiagnosticContext.AttachApiPhase(headerException, "connect_headers");
            // An AuthenticationException inside means "tls", a SocketException with HostNotFound
            // means "dns", and every other HttpRequestException means "connect".
            var failureLayer = headerException.InnerException is AuthenticationException
                ? "tls"
                : headerException.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound }
                    ? "dns"
                    : "connect";
            _config.DomainManager.OnApiFailure(url, failureLayer);
            throw;
        }
        catch (OperationCanceledException headerException)
            when (!ct.IsCancellationRequested)
        {
            ProblemDiagnosticContext.AttachApiPhase(headerException, "connect_headers");
            _config.DomainManager.OnApiFailure(url, "timeout");
            throw;
        }

        // Disposes the response after the body is read and parsed, including when the code below
        // throws.
        using (httpResponse)
        {
            // Success is reported as soon as headers arrive, before the status is checked, so an
            // HTTP 500 still counts as a reachable host. A later body-read failure does not undo
            // this report.
            _config.DomainManager.OnApiSuccess(url);

            var responseBody = await ReadApiResponseBodyAsync(httpResponse, requestBudget.Token);
            // Logs the full body unredacted, unlike the /main path.
            FileLogger.Instance.LogInfo("VpnApiClient", "[diag-raw] /check_app_version response: " + responseBody);

            if (!httpResponse.IsSuccessStatusCode)
            {
                // A non-success status becomes an HttpRequestException carrying the status and
                // body. It is thrown outside the header try, so it is not reported as a host
                // failure.
                throw new HttpRequestException($"HTTP {(int)httpResponse.StatusCode}: {responseBody}", null, httpResponse.StatusCode);
            }

            // A body of JSON null gives an empty response object instead of null.
            return JsonSerializer.Deserialize<CheckAppVersionResponse>(responseBody, _jsonOptions) ?? new CheckAppVersionResponse();
        }
    }

    private async Task<MainResponse> MakeMainRequestAsync(string url, CancellationToken ct,
        bool cancellationIsTimeout)
    {
        // Same signed body as the other endpoints, plus the Env report from
        // ClientEnvReader.ForRequest.
        var vendorId = _hwIdService.GetVendorId();
        var encryptedDeviceData = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var versionInfo = version != null
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "1.0.0";

        var requestData = new EncryptedRequest
        {
            VendorId = encryptedDeviceData,
            VersionInfo = versionInfo,
            Env = ClientEnvReader.ForRequest()
        };

        var bodyJson = JsonSerializer.Serialize(requestData, _jsonOptions);

        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = _crypto.GenerateNonce();
        var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

        // Same header set and optional HMAC as the other signed calls.
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
        };

        request.Headers.Add(RequestHelper.GetHeader(1), authToken);
        request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
        request.Headers.Add(RequestHelper.GetHeader(3), nonce);
        request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

        if (_encryptionService != null)
        {
            try
            {
                var payloadBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
                var hmac = _encryptionService.ComputeHmac(payloadBytes);
                var hmacBase64 = Convert.ToBase64String(hmac);
                request.Headers.Add(HmacHeaderName, hmacBase64);
            }
            catch
            {
            }
        }

        // Headers and body share one deadline derived from the client timeout. A caller
        // cancellation is treated as a timeout only when cancellationIsTimeout is set.
        ct.ThrowIfCancellationRequested();
        // The budget cancels after the client Timeout, 15 seconds by default, measured from this
        // point. That time covers the header wait and the body read.
        using var requestBudget = CreateApiRequestBudget(ct);
        HttpResponseMessage httpResponse;
        try
        {
            httpResponse = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, requestBudget.Token);
        }
        catch (HttpRequestException headerException)
        {
            ProblemDiagnosticContext.AttachApiPhase(headerException, "connect_headers");
            var failureLayer = headerException.InnerException is AuthenticationException
                ? "tls"
                : headerException.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound }
                    ? "dns"
                    : "connect";
            _config.DomainManager.OnApiFailure(url, failureLayer);
            throw;
        }
        catch (OperationCanceledException headerException)
            when (!ct.IsCancellationRequested || cancellationIsTimeout)
        {
            ProblemDiagnosticContext.AttachApiPhase(headerException, "connect_headers");
            _config.DomainManager.OnApiFailure(url, "timeout");
            throw;
        }

        using (httpResponse)
        {
            // Reported as soon as headers arrive, whatever the status, as in the check_app_version
            // path.
            _config.DomainManager.OnApiSuccess(url);
            var responseBody = await ReadApiResponseBodyAsync(httpResponse, requestBudget.Token);
            // The body is redacted both in the diagnostic log and in the exception message below.
            FileLogger.Instance.LogInfo("VpnApiClient", "[diag-raw] /main response: " + DesyncBackendLogRedaction.Redact(responseBody));

            if (!httpResponse.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"HTTP {(int)httpResponse.StatusCode}: {DesyncBackendLogRedaction.Redact(responseBody)}", null, httpResponse.StatusCode);
            }

            var parsed = JsonSerializer.Deserialize<MainResponse>(responseBody, _jsonOptions);
            // /main also carries the switches that turn parts of the environment report off.
            ClientEnvReader.ApplyLevers(parsed?.Main?.EnvOff, parsed?.Main?.EnvAppsOff);
            // ApplyLevers runs before the null fallback, so a JSON null body passes two nulls to
            // it.
            return parsed ?? new MainResponse();
        }
    }

    /// <summary>
    /// Returns a linked source that the caller must dispose. It fires on caller cancellation or
    /// after _httpClient.Timeout: with 15 seconds, it fires 15 seconds after creation. With an
    /// infinite timeout only the caller token can cancel it.
    /// </summary>
    private CancellationTokenSource CreateApiRequestBudget(CancellationToken callerToken)
    {
        var requestBudget = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        if (_httpClient.Timeout != Timeout.InfiniteTimeSpan)
            requestBudget.CancelAfter(_httpClient.Timeout);
        return requestBudget;
    }

    /// <summary>
    /// Any failure while reading the body is tagged with the response_body phase, and the same
    /// exception object is rethrown.
    /// </summary>
    private static async Task<string> ReadApiResponseBodyAsync(
        HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            return await response.Content.ReadAsStringAsync(token);
        }
        catch (Exception ex)
        {
            ProblemDiagnosticContext.AttachApiPhase(ex, "response_body");
            throw;
        }
    }

    /// <summary>
    /// A null return means fall back to the native paywall. It covers transport errors,
    /// cancellation, parse errors and most non-success replies.
    /// </summary>
    public async Task<StOpenResponse?> StOpenAsync(CancellationToken ct = default)
    {
        _logger.LogInfo("VpnApiClient", "Calling /st_open endpoint");

        try
        {
            var url = await DynamicDomainManager.Instance.GetStOpenEndpointAsync();
            var vendorId = _hwIdService.GetVendorId();
            var encryptedDeviceData = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionInfo = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

            var requestData = new EncryptedRequest
            {
                VendorId = encryptedDeviceData,
                VersionInfo = versionInfo
            };

            var bodyJson = JsonSerializer.Serialize(requestData, _jsonOptions);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };

            request.Headers.Add(RequestHelper.GetHeader(1), authToken);
            request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            request.Headers.Add(RequestHelper.GetHeader(3), nonce);
            request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

            if (_encryptionService != null)
            {
                try
                {
                    var payloadBytes = Encoding.UTF8.GetBytes(bodyJson);
                    var hmac = _encryptionService.ComputeHmac(payloadBytes);
                    request.Headers.Add(HmacHeaderName, Convert.ToBase64String(hmac));
                }
                catch
                {
                }
            }

            // Uses the default completion option, so only the client timeout and the caller token
            // bound the call. The domain manager is not told about the outcome.
            using var httpResponse = await _httpClient.SendAsync(request, ct);
            var responseBody = await httpResponse.Content.ReadAsStringAsync(ct);

            if (!httpResponse.IsSuccessStatusCode)
            {
                _logger.LogWarning("VpnApiClient", $"/st_open HTTP {(int)httpResponse.StatusCode} — fallback to native paywall");
                // A result of 500 with a title or message is handed back as is;
                // anything else falls back to the native paywall.
                try
                {
                    var error = JsonSerializer.Deserialize<StOpenResponse>(responseBody, _jsonOptions);
                    // For example, HTTP 503 with a body whose result is 500 and whose title is set
                    // is returned to the caller. The same status with an empty title and message
                    // gives null.
                    if (error != null && error.Result == 500 && (!string.IsNullOrWhiteSpace(error.Title) || !string.IsNullOrWhiteSpace(error.Message)))
                        return error;
                }
                catch (JsonException) { }
                return null;
            }

            // A success body that deserialises to null is returned as null, which means the same
            // fallback.
            var response = JsonSerializer.Deserialize<StOpenResponse>(responseBody, _jsonOptions);
            _logger.LogInfo("VpnApiClient", $"/st_open response: result={response?.Result}, store={response?.Store}, hasLink={!string.IsNullOrEmpty(response?.Link)}");
            return response;
        }
        catch (Exception ex)
        {
            // Any failure falls back to the native paywall.
            _logger.LogWarning("VpnApiClient", $"/st_open failed: {ex.Message} — fallback to native paywall");
            return null;
        }
    }

    /// <summary>
    /// Posts to a URL supplied by the caller rather than to a resolved endpoint. It signs with
    /// PAPISecretKey instead of SecretKey, and sends no fourth header and no body HMAC.
    /// </summary>
    public async Task<ActivateModeResponse> ActivateModeAsync(
        string papiUrl, string tariffType, CancellationToken ct = default)
    {
        _logger.LogSafe("VpnApiClient", $"Calling PAPI activateMode (tariffType: {tariffType})");

        try
        {
            var vendorId = _hwIdService.GetVendorId();
            // The same value fills both PayType and User in the request below.
            var encryptedVendorId = SytaRo.EncryptAes(5, vendorId);

            var requestData = new ActivateModeRequest
            {
                SubscribeType = tariffType,
                PayType = encryptedVendorId,
                SubscribeName = "c",
                User = encryptedVendorId
            };

            // Serialised with _jsonOptions, so property names go out in camelCase.
            var bodyJson = JsonSerializer.Serialize(requestData, _jsonOptions);

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.PAPISecretKey);

            using var request = new HttpRequestMessage(HttpMethod.Post, papiUrl)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };

            request.Headers.Add(RequestHelper.GetHeader(1), authToken);
            request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            request.Headers.Add(RequestHelper.GetHeader(3), nonce);
            _logger.LogInfo("VpnApiClient", "PAPI request prepared with auth token");

            // Client-side 15s timeout
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The client Timeout of 15 seconds also applies to SendAsync, so whichever limit fires
            // first cancels the call.
            cts.CancelAfter(TimeSpan.FromSeconds(15));

            using var httpResponse = await _httpClient.SendAsync(request, cts.Token);
            var responseBytes = await httpResponse.Content.ReadAsByteArrayAsync(cts.Token);
            var responseBody = Encoding.UTF8.GetString(responseBytes);
            _logger.LogInfo("VpnApiClient", $"PAPI response received (status: {httpResponse.StatusCode})");

            // The HTTP status is not checked. The body is parsed on any status, and IsSuccess only
            // chooses the log line, so the caller gets the response even when activation failed.
            var response = JsonSerializer.Deserialize<ActivateModeResponse>(responseBody, _jsonOptions);

            if (response == null)
            {
                // Thrown inside the try, so it is logged once more by the catch below before
                // leaving the method.
                throw new ApiException("Failed to parse PAPI response");
            }

            if (!response.IsSuccess())
            {
                _logger.LogError("VpnApiClient", $"PAPI activation failed: {response.GetErrorMessage()}");
            }
            else
            {
                _logger.LogSafe("VpnApiClient", "PAPI activation successful, payment link generated");
            }

            return response;
        }
        catch (Exception ex)
        {
            // Every exception is logged and rethrown as it is. Nothing is reported to the domain
            // manager on this path.
            _logger.LogError("VpnApiClient", "PAPI activateMode failed", ex);
            throw;
        }
    }

    public async Task<string?> FetchGeoipAsync(CancellationToken ct = default)
    {
        _logger.LogInfo("VpnApiClient", "Calling /geoip endpoint");

        // Up to three attempts: the first at once, the second after 1000 ms, the third after 3000
        // ms more, so about 4 s of waiting in total besides the request time.
        var delaysMs = new[] { 0, 1000, 3000 };
        for (var attempt = 0; attempt < delaysMs.Length; attempt++)
        {
            if (attempt > 0)
            {
                _logger.LogInfo("VpnApiClient", $"/geoip retry {attempt}/{delaysMs.Length - 1} after {delaysMs[attempt]}ms");
                // The delay sits outside the try, so a cancellation during the wait propagates
                // straight to the caller.
                await Task.Delay(delaysMs[attempt], ct);
            }

            try
            {
                // The body and signature are rebuilt on each attempt, so every attempt has its own
                // timestamp and nonce. The body carries no version_info.
                var vendorId = _hwIdService.GetVendorId();
                var encryptedDeviceData = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

                var requestData = new EncryptedRequest { VendorId = encryptedDeviceData };
                var bodyJson = JsonSerializer.Serialize(requestData, _jsonOptions);
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                var nonce = _crypto.GenerateNonce();
                var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

                // The URL is resolved again on each attempt, so a retry can use a different
                // domain.
                var url = await DynamicDomainManager.Instance.GetGeoipEndpointAsync();
                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                };
                request.Headers.Add(RequestHelper.GetHeader(1), authToken);
                request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
                request.Headers.Add(RequestHelper.GetHeader(3), nonce);
                request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");
                if (_encryptionService != null)
                {
                    try
                    {
                        var payloadBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
                        var hmac = _encryptionService.ComputeHmac(payloadBytes);
                        request.Headers.Add(HmacHeaderName, Convert.ToBase64String(hmac));
                    }
                    catch { }
                }

                using var httpResponse = await _httpClient.SendAsync(request, ct);
                // A non-success status moves to the next attempt without reading the body.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    _logger.LogWarning("VpnApiClient", $"/geoip HTTP {(int)httpResponse.StatusCode} on attempt {attempt}");
                    continue;
                }

                var result = await httpResponse.Content.ReadAsStringAsync(ct);
                _logger.LogInfo("VpnApiClient", $"/geoip success: {result.Length} bytes");
                return result;
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("VpnApiClient", $"/geoip attempt {attempt} failed: {ex.Message}");
            }
        }

        _logger.LogError("VpnApiClient", "/geoip all retries exhausted");
        // Null only after every attempt failed or was refused.
        return null;
    }

    /// <summary>
    /// Generic signed call behind /getkey, /change_server and /cancel_sub_api. Transport, status,
    /// integrity and parse failures become ApiException; a caller cancellation is rethrown as it
    /// is. With isFullUrl false, endpoint is appended to the base URL from the config.
    /// </summary>
    private async Task<TResponse> MakeRequestAsync<TResponse>(string endpoint, bool isFullUrl = false, CancellationToken ct = default)
    {
        // Stays null until the URL is known, so failures while encoding the vendor id or resolving
        // the base URL are not reported to the domain manager.
        string? feedbackHost = null;
        try
        {
            var vendorId = _hwIdService.GetVendorId();
            _logger.LogSafe("VpnApiClient", "Device ID obtained from hardware ID service");

            var encryptedDeviceData = _crypto.EncodeDeviceData(vendorId, _config.AESKey);
            _logger.LogInfo("VpnApiClient", "Device ID encoded successfully");

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionInfo = version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "1.0.0";

            var requestData = new EncryptedRequest
            {
                VendorId = encryptedDeviceData,
                VersionInfo = versionInfo
            };

            var bodyJson = JsonSerializer.Serialize(requestData, _jsonOptions);

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            _logger.LogInfo("VpnApiClient", $"Request timestamp: {timestamp}, nonce length: {nonce.Length}");

            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);
            _logger.LogSafe("VpnApiClient", "Auth token generated successfully");

            string url;
            // isFullUrl true uses endpoint unchanged. Otherwise the base URL and endpoint are
            // concatenated with no separator, so the base must end with one.
            if (isFullUrl)
            {
                url = endpoint;
            }
            else
            {
                var baseUrl = await _config.GetBaseUrlAsync();
                url = $"{baseUrl}{endpoint}";
            }
            feedbackHost = url;

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };

            request.Headers.Add(RequestHelper.GetHeader(1), authToken);
            request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            request.Headers.Add(RequestHelper.GetHeader(3), nonce);
            request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

            if (_encryptionService != null)
            {
                try
                {
                    var payloadBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
                    var hmac = _encryptionService.ComputeHmac(payloadBytes);
                    var hmacBase64 = Convert.ToBase64String(hmac);
                    request.Headers.Add(HmacHeaderName, hmacBase64);
                    _logger.LogDebug("VpnApiClient", "✓ HMAC header added to request");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("VpnApiClient", $"Failed to compute HMAC: {ex.Message}");
                }
            }

            _logger.LogSafe("VpnApiClient", $"Sending POST request to {endpoint}");

            // Any completed HTTP exchange counts as success for the host, whatever the status
            // code.
            using var response = await _httpClient.SendAsync(request, ct);
            _config.DomainManager.OnApiSuccess(feedbackHost ?? url);
            var responseBytes = await response.Content.ReadAsByteArrayAsync(ct);
            var responseBody = Encoding.UTF8.GetString(responseBytes);
            _logger.LogInfo("VpnApiClient", $"Response received: status={response.StatusCode}, bodyLength={responseBody.Length}");

            // The response HMAC is checked only when the server sends it;
            // a mismatch means the body was altered on the way.
            if (_encryptionService != null &&
                response.Headers.TryGetValues("X-Response-HMAC", out var responseHmacFromValues))
            {
                try
                {
                    // Only the first header value is used. A value that is not valid base64 goes
                    // to the FormatException catch, and the check is skipped.
                    var responseHmac = Convert.FromBase64String(responseHmacFromValues.First());
                    var computedHmac = _encryptionService.ComputeHmac(responseBytes);

                    // The check runs before the status test, so error replies that carry the
                    // header are verified too.
                    if (!ConstantTimeEquals(responseHmac, computedHmac))
                    {
                        _logger.LogError("VpnApiClient", "Response HMAC verification FAILED - possible tampering!");
                        // The integrity failure uses StatusCode 0 with fixed user-facing texts. It
                        // leaves through the ApiException catch below without being wrapped.
                        throw new ApiException("Response integrity check failed")
                        {
                            StatusCode = 0,
                            Title = "Ошибка целостности",
                            ApiMessage = "Ответ сервера повреждена или изменена. Пожалуйста, повторите попытку."
                        };
                    }
                    _logger.LogDebug("VpnApiClient", "✓ Response HMAC verified successfully");
                }
                catch (FormatException)
                {
                    _logger.LogWarning("VpnApiClient", "Invalid HMAC header format, skipping verification");
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("VpnApiClient", $"Non-success status code: {response.StatusCode}");

                // Only JsonException is swallowed here. The ApiExceptions thrown inside this block
                // still propagate.
                try
                {
                    var errorResponse = JsonSerializer.Deserialize<ErrorResponse>(responseBody, _jsonOptions);
                    if (errorResponse != null)
                    {
                        // When the error body's Request field equals that exact text, the failure
                        // is reported as an auth validation failure with fixed user-facing texts.
                        if (errorResponse.Request == "Success request!")
                        {
                            throw new ApiException("Auth validation failed")
                            {
                                StatusCode = (int)response.StatusCode,
                                Title = "Ошибка аутентификации",
                                ApiMessage = "Не удалось аутентифицировать запрос. Проверьте настройки."
                            };
                        }

                        // Otherwise the server's own title and message are carried on the
                        // exception.
                        throw new ApiException($"Server returned {response.StatusCode}")
                        {
                            StatusCode = (int)response.StatusCode,
                            Title = errorResponse.Title,
                            ApiMessage = errorResponse.Message
                        };
                    }
                }
                catch (JsonException)
                {
                }

                // Reached when the body is not valid JSON or is a JSON null. The raw body goes
                // into the exception message.
                throw new ApiException($"Server returned {response.StatusCode}: {responseBody}")
                {
                    StatusCode = (int)response.StatusCode
                };
            }

            _logger.LogDebug("VpnApiClient", $"RAW Response ({endpoint}): {responseBody.Length} chars");
            FileLogger.Instance.LogInfo("VpnApiClient", $"[diag-raw] {endpoint} response: {responseBody.Length} chars");

            TResponse result;
            try
            {
                // The null-forgiving operator only silences the compiler. A JSON null body still
                // yields null and is rejected below.
                result = JsonSerializer.Deserialize<TResponse>(responseBody, _jsonOptions)!;
            }
            catch (JsonException jsonEx)
            {
                _logger.LogError("VpnApiClient", $"JSON parsing error for {endpoint}: {jsonEx.Message}", jsonEx);
                // Parse failures use the code 1001 with fixed user-facing texts.
                throw new ApiException($"Failed to parse API response from {endpoint}", jsonEx)
                {
                    StatusCode = 1001,
                    Title = "Ошибка обработки данных",
                    ApiMessage = "Не удалось обработать ответ сервера. Попробуйте позже."
                };
            }

            if (result == null)
            {
                throw new ApiException("Failed to parse API response");
            }

            return result;
        }
        catch (HttpRequestException httpEx)
        {
            if (feedbackHost != null)
            {
                // Same layer rules as the header phase: tls for an authentication failure, dns for
                // HostNotFound, connect otherwise. The failure is wrapped into an ApiException
                // with a connectivity message.
                var layer = httpEx.InnerException is AuthenticationException
                    ? "tls"
                    : httpEx.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound }
                        ? "dns"
                        : "connect";
                _config.DomainManager.OnApiFailure(feedbackHost, layer);
            }
            _logger.LogError("VpnApiClient", "HTTP request failed", httpEx);
            throw new ApiException("Network request failed", httpEx)
            {
                ApiMessage = "Проверьте подключение к интернету"
            };
        }
        catch (TaskCanceledException cancelEx) when (cancelEx.CancellationToken == ct)
        {
            _logger.LogWarning("VpnApiClient", "Request cancelled by user");
            throw;
        }
        catch (TaskCanceledException timeoutEx)
        {
            if (feedbackHost != null)
            {
                _config.DomainManager.OnApiFailure(feedbackHost, "timeout");
            }
            _logger.LogError("VpnApiClient", "Request timeout", timeoutEx);
            throw new ApiException("Request timeout", timeoutEx)
            {
                ApiMessage = "Превышено время ожидания ответа от сервера"
            };
        }
        catch (ApiException)
        {
            // ApiExceptions raised above pass through unchanged so they are not wrapped twice.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", "Unexpected error in MakeRequestAsync", ex);
            // Anything else is wrapped, with the original as inner exception and its message in
            // the text.
            throw new ApiException($"Unexpected error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns false at once only on a length mismatch. Otherwise it ORs the XOR of every byte
    /// pair, so the loop always visits every byte: {1,2} against {1,3} gives 0 OR 1 = 1, which is
    /// false.
    /// </summary>
    private bool ConstantTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length)
            return false;

        int result = 0;
        for (int i = 0; i < a.Length; i++)
            result |= a[i] ^ b[i];
        return result == 0;
    }

    /// <summary>
    /// Signed POST shared by the email endpoints. The HTTP status, the body and Retry-After
    /// are interpreted by EmailHttp; any transport failure is normalised to
    /// <see cref="EmailApiResult{T}"/>.Network().
    /// </summary>
    private async Task<EmailApiResult<T>> PostEmailAsync<T>(
        string name, Func<Task<string>> endpoint,
        Dictionary<string, object> extra, CancellationToken ct) where T : class, new()
    {
        // Null until the endpoint delegate completes, so a failing lookup ends in Network() with
        // no host failure reported.
        string? url = null;
        try
        {
            // The delegate runs inside the try, so its exceptions are also turned into Network().
            url = await endpoint();
            var vendorId = _hwIdService.GetVendorId();
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var fields = new Dictionary<string, object>
            {
                ["vendor_id"] = _crypto.EncodeDeviceData(vendorId, _config.AESKey),
                ["version_info"] = version != null
                    ? $"{version.Major}.{version.Minor}.{version.Build}"
                    : "1.0.0"
            };
            // Caller fields go last and override the common ones.
            foreach (var f in extra)
                fields[f.Key] = f.Value;
            // Default serializer options keep the snake_case keys exactly as written.
            var bodyJson = JsonSerializer.Serialize(fields);

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

            using var http = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };
            http.Headers.Add(RequestHelper.GetHeader(1), authToken);
            http.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            http.Headers.Add(RequestHelper.GetHeader(3), nonce);
            http.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");
            if (_encryptionService != null)
            {
                try
                {
                    http.Headers.Add(HmacHeaderName,
                        Convert.ToBase64String(
                            _encryptionService.ComputeHmac(Encoding.UTF8.GetBytes(bodyJson))));
                }
                catch { }
            }

            using var response = await _httpClient.SendAsync(http, ct);
            // Reported before the status is read, so every HTTP answer, including 429 or 500,
            // counts as a reachable host.
            _config.DomainManager.OnApiSuccess(url);
            var raw = Encoding.UTF8.GetString(
                await response.Content.ReadAsByteArrayAsync(ct));
            var status = (int)response.StatusCode;
            // Retry-After: the parsed delta if present, otherwise a plain number of seconds.
            int? retryAfter = null;
            // A delta of 1.2 seconds rounds up to 2. If no delta was parsed, the header is read as
            // a plain integer; a date value fails int.TryParse and leaves retryAfter null.
            if (response.Headers.RetryAfter?.Delta is { } delta)
                retryAfter = (int)Math.Ceiling(delta.TotalSeconds);
            else if (response.Headers.TryGetValues("Retry-After", out var values)
                     && int.TryParse(values.FirstOrDefault(), out var seconds))
                retryAfter = seconds;

            // EmailHttp.Interpret maps the status, raw body and retry delay to the result kind the
            // caller sees.
            var result = EmailHttp.Interpret<T>(status, raw, retryAfter);
            _logger.LogInfo("VpnApiClient",
                $"/{name}: http={status} kind={result.Kind} {DescribeEmailBody(raw)}");
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInfo("VpnApiClient", $"/{name}: cancelled");
            // Caller cancellation is folded into the same Network() result without touching the
            // domain manager.
            return EmailApiResult<T>.Network();
        }
        catch (Exception ex) when (
            ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // Client timeouts count as "timeout". HttpRequestException and IOException count as
            // "connect".
            if (url != null)
                _config.DomainManager.OnApiFailure(url,
                    ex is OperationCanceledException ? "timeout" : "connect");
            _logger.LogWarning("VpnApiClient", $"/{name}: network failure ({ex.GetType().Name})");
            return EmailApiResult<T>.Network();
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", $"/{name}: unexpected failure", ex);
            // Even unexpected exceptions end as Network(), so the email methods do not throw from
            // this try block.
            return EmailApiResult<T>.Network();
        }
    }

    // Signed /email_claim call; transport failures come back as EmailApiResult.Network().
    public Task<EmailApiResult<EmailClaimResponse>> EmailClaimAsync(
        string restoreToken, string subId, CancellationToken ct = default)
    {
        // Keys are sent exactly as written, since PostEmailAsync serialises with default options.
        var extra = new Dictionary<string, object>
        {
            ["restore_token"] = restoreToken,
            ["sub_id"] = subId
        };
        return PostEmailAsync<EmailClaimResponse>(
            "email_claim",
            () => DynamicDomainManager.Instance.GetEmailClaimEndpointAsync(),
            extra, ct);
    }

    // Signed /email_start call; transport failures come back as EmailApiResult.Network().
    public Task<EmailApiResult<EmailStartResponse>> EmailStartAsync(
        string email, EmailPurpose purpose, CancellationToken ct = default)
    {
        // The purpose is sent in the form returned by Wire().
        var extra = new Dictionary<string, object>
        {
            ["email"] = email,
            ["purpose"] = purpose.Wire()
        };
        return PostEmailAsync<EmailStartResponse>(
            "email_start",
            () => DynamicDomainManager.Instance.GetEmailStartEndpointAsync(),
            extra, ct);
    }

    // Signed /email_confirm call; transport failures come back as EmailApiResult.Network().
    // With noCode set, the request also carries no_code=true.
    public Task<EmailApiResult<EmailConfirmResponse>> EmailConfirmAsync(
        string email, string code, EmailPurpose purpose,
        bool noCode = false, CancellationToken ct = default)
    {
        var extra = new Dictionary<string, object>
        {
            ["email"] = email,
            ["code"] = code,
            ["purpose"] = purpose.Wire()
        };
        // no_code is left out entirely when false rather than sent as false.
        if (noCode)
            extra["no_code"] = true;
        return PostEmailAsync<EmailConfirmResponse>(
            "email_confirm",
            () => DynamicDomainManager.Instance.GetEmailConfirmEndpointAsync(),
            extra, ct);
    }

    // What was parsed from the body, without any secret fields.
    private static string DescribeEmailBody(string body)
    {
        // Every email body is parsed as an EmailStartResponse, whichever endpoint sent it. Missing
        // fields print as "-", and when TryParse gives null only "body=unparsed" is logged.
        var start = EmailJson.TryParse<EmailStartResponse>(body);
        if (start != null)
            return $"status={start.Status?.ToString() ?? "-"} type_error={start.TypeError ?? "-"} result={start.Result?.ToString() ?? "-"}";
        return "body=unparsed";
    }
}
