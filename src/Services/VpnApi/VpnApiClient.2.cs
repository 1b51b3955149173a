/*
 * Talks to the VPN backend over HTTP POST. Most public methods get an absolute endpoint URL from
 * DynamicDomainManager.Instance and build a JSON body holding the device id (encoded with the
 * configured AES key) and the assembly version. They sign the body with a timestamp, nonce and
 * secret through CryptoService, and add a base64 body HMAC when an EncryptionService was supplied.
 * /main and /check_app_version go through budgeted senders that report "tls", "dns", "connect" or
 * "timeout" failures to the config's DomainManager and tag exceptions with the phase that failed.
 * /getkey, /change_server and /cancel_sub_api share MakeRequestAsync, which turns failures into
 * ApiException and checks a response HMAC when one is sent. The service-list, st_open and geoip
 * calls return null instead of throwing, and geoip retries up to three attempts.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Services.Security;
using TalriRia.Models;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// All fields are readonly and set once in the constructor, so each call keeps its own request
    /// state in locals; the only shared mutable object is the injected HttpClient, whose Timeout
    /// the constructor overwrites.
    /// </summary>
    public class VpnApiClient
    {
        /// <summary>
        /// Every instance method sends through this client, never through _sharedHttpClient; its
        /// Timeout also sets the length of the budget built by CreateApiRequestBudget.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ApiConfig _config;
        private readonly CryptoService _crypto;
        private readonly HardwareIdService _hwIdService;
        private readonly FileLogger _logger;
        /// <summary>
        /// Optional; when null, no request carries the HMAC header and MakeRequestAsync skips
        /// response HMAC verification entirely.
        /// </summary>
        private readonly TalriRia.Services.Security.EncryptionService? _encryptionService;
        /// <summary>
        /// Bodies are written with camelCase names and read case-insensitively, and numbers given
        /// as JSON strings are still accepted, so "result":"1" and "result":1 bind the same way.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        /// <summary>
        /// Process-wide client whose handler chain wraps HttpClientHandler in
        /// DeviceClockCheckHandler, with DeviceClockCheck.ObserveServerCertificate as the
        /// certificate callback; the callback's boolean return decides whether a server certificate
        /// is accepted.
        /// </summary>
        private static readonly HttpClient _sharedHttpClient = new HttpClient(new DeviceClockCheckHandler(
            new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = DeviceClockCheck.ObserveServerCertificate
            }
        ));

        /// <summary>
        /// Carries the base64 HMAC of the exact UTF-8 bytes of the request body; MakeRequestAsync
        /// reads the matching "X-Response-HMAC" on replies.
        /// </summary>
        private const string HmacHeaderName = "X-Request-HMAC";

        /// <summary>
        /// Every call returns the same static instance, so disposing it would break every other
        /// holder of it.
        /// </summary>
        public static HttpClient GetSharedHttpClient() => _sharedHttpClient;

        public VpnApiClient(HttpClient httpClient, ApiConfig config, CryptoService crypto, HardwareIdService hwIdService, FileLogger logger,
                            TalriRia.Services.Security.EncryptionService? encryptionService = null)
        {
            // The timeout set on the next line mutates this shared object; HttpClient throws
            // InvalidOperationException if Timeout is set after the client has sent a request, so
            // an unused client must be passed in.
            _httpClient = httpClient;
            // Belt-and-suspenders: request budget below handles per-request timeout too.
            _httpClient.Timeout = TimeSpan.FromSeconds(15);
            _config = config;
            _crypto = crypto;
            _hwIdService = hwIdService;
            _logger = logger;
            // May be null, which turns off request HMAC headers and response verification.
            _encryptionService = encryptionService;
        }

        /// <summary>
        /// cancellationIsTimeout is passed down so that a caller cancelling on its own deadline
        /// still counts as a "timeout" against the endpoint host in the domain manager.
        /// </summary>
        public async Task<MainResponse?> GetMainAsync(CancellationToken ct = default, bool cancellationIsTimeout = false)
        {
            _logger.LogInfo("VpnApiClient", "Calling /main endpoint");

            // Declared outside the try so the catch can attach the host; it stays null when
            // resolving the endpoint itself throws.
            string? requestUrl = null;
            try
            {
                // Dynamic domain: always request absolute URL
                var url = await DynamicDomainManager.Instance.GetMainEndpointAsync();
                requestUrl = url;
                var response = await MakeMainRequestAsync(url, ct, cancellationIsTimeout);
                // MakeMainRequestAsync falls back to an empty MainResponse when the body is JSON
                // null, so response is not null here.
                _logger.LogInfo("VpnApiClient", $"/main request successful (Sub: {response.Sub})");
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("VpnApiClient", "/main request failed", ex);
                // Adds the URL to the exception before rethrowing it unchanged, so callers see the
                // original exception type.
                ProblemDiagnosticContext.AttachApiHost(ex, requestUrl);
                throw;
            }
        }

        /// <summary>
        /// Fetches bypass/route lists from /service_lists endpoint.
        /// Returns parsed ServiceListsResponse or null on failure.
        /// </summary>
        public async Task<TalriRia.Models.ServiceListsResponse?> FetchServiceListsAsync(CancellationToken ct = default)
        {
            // Unlike /main, this call never throws: transport errors, HTTP errors, parse errors
            // and caller cancellation all end in null.
            _logger.LogInfo("VpnApiClient", "Calling /service_lists endpoint");

            try
            {
                // Dynamic domain: always request absolute URL
                var url = await DynamicDomainManager.Instance.GetServiceListsEndpointAsync();
                // The device id is fetched and encoded again on every call, since nothing here
                // caches it.
                var vendorId = _hwIdService.GetVendorId();
                var encryptedDeviceId = _crypto.EncodeDeviceData(vendorId, _config.AESKey);
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var versionInfo = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

                var requestBody = new EncryptedRequest
                {
                    VendorId = encryptedDeviceId,
                    VersionInfo = versionInfo
                };

                var bodyJson = JsonSerializer.Serialize(requestBody, _jsonOptions);
                // Unix seconds as a decimal string; the same string is signed and sent as a
                // header, so the two must not be computed separately.
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                var nonce = _crypto.GenerateNonce();
                // The token covers the exact serialized body, the timestamp and the nonce, so any
                // change to bodyJson after this point would make the signature stale.
                var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                };

                // Header names come from RequestHelper.GetHeader by index; every signed request in
                // this class uses indices 1 to 3 for token, timestamp and nonce in that order, and
                // index 4 carries the fixed client string.
                request.Headers.Add(RequestHelper.GetHeader(1), authToken);
                request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
                request.Headers.Add(RequestHelper.GetHeader(3), nonce);
                request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

                // Best effort: any exception from ComputeHmac or Headers.Add is swallowed and the
                // request goes out without the HMAC header.
                if (_encryptionService != null)
                {
                    try
                    {
                        var hmac = _encryptionService.ComputeHmac(Encoding.UTF8.GetBytes(bodyJson));
                        request.Headers.Add(HmacHeaderName, Convert.ToBase64String(hmac));
                    }
                    catch { }
                }

                // Only the HttpClient's 15-second timeout bounds this call, and nothing is
                // reported to the domain manager whatever the outcome.
                var httpResponse = await _httpClient.SendAsync(request, ct);
                // The body is read before the status check, but on a non-success status it is
                // dropped and only the code is logged.
                var responseJson = await httpResponse.Content.ReadAsStringAsync(ct);

                if (!httpResponse.IsSuccessStatusCode)
                {
                    _logger.LogError("VpnApiClient", $"/service_lists HTTP {(int)httpResponse.StatusCode}");
                    return null;
                }

                // A body of literal JSON null yields null, the same result the caller gets for a
                // failure.
                var result = JsonSerializer.Deserialize<TalriRia.Models.ServiceListsResponse>(responseJson, _jsonOptions);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("VpnApiClient", "/service_lists request failed", ex);
                return null;
            }
        }

        public async Task<GetKeyResponse> GetKeyAsync(CancellationToken ct = default)
        {
            // Transport, HTTP and parse failures already come back from MakeRequestAsync as
            // ApiException; this method adds a check for errors the server reports inside a
            // well-formed payload.
            _logger.LogInfo("VpnApiClient", "Calling /getkey endpoint");

            try
            {
                // Dynamic domain: always request absolute URL
                var url = await DynamicDomainManager.Instance.GetKeyEndpointAsync();
                var response = await MakeRequestAsync<GetKeyResponse>(url, isFullUrl: true, ct);

                // An HTTP-successful reply can still report an error in its own fields; Result,
                // Title and Message are copied into the ApiException so the UI can show the
                // server's text.
                if (response.IsError())
                {
                    var errorMsg = response.GetErrorMessage();
                    _logger.LogError("VpnApiClient", $"/getkey returned error: {errorMsg}", null);

                    throw new ApiException(errorMsg)
                    {
                        StatusCode = response.Result,
                        Title = response.Title,
                        ApiMessage = response.Message
                    };
                }

                // Logs only the KeyData length, never its contents; a missing KeyData logs as 0.
                _logger.LogInfo("VpnApiClient", $"/getkey request successful (KeyData length: {response.KeyData?.Length ?? 0} bytes)");
                return response;
            }
            catch (ApiException)
            {
                throw; // Re-throw ApiExceptions as-is
            }
            catch (Exception ex)
            {
                // Reached by failures outside MakeRequestAsync's wrapping, such as endpoint
                // resolution or a TaskCanceledException tied to the caller's token; these are
                // logged and rethrown unchanged.
                _logger.LogError("VpnApiClient", "/getkey request failed", ex);
                throw;
            }
        }

        public async Task<ChangeServerResponse> ChangeServerAsync(CancellationToken ct = default)
        {
            // Follows the same steps as GetKeyAsync: MakeRequestAsync for transport and parse
            // errors, then IsError for errors reported in the payload.
            _logger.LogInfo("VpnApiClient", "Calling /change_server endpoint");

            try
            {
                // Dynamic domain: always request absolute URL
                var url = await DynamicDomainManager.Instance.GetChangeServerEndpointAsync();
                var response = await MakeRequestAsync<ChangeServerResponse>(url, isFullUrl: true, ct);

                // A payload-level error becomes an ApiException carrying the server's Result as
                // StatusCode, plus its Title and Message.
                if (response.IsError())
                {
                    var errorMsg = response.GetErrorMessage();
                    _logger.LogError("VpnApiClient", $"/change_server returned error: {errorMsg}", null);

                    throw new ApiException(errorMsg)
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
                throw; // Re-throw ApiExceptions as-is
            }
            catch (Exception ex)
            {
                // Non-ApiException failures, such as endpoint resolution errors or caller
                // cancellation, are logged and rethrown as they are.
                _logger.LogError("VpnApiClient", "/change_server request failed", ex);
                throw;
            }
        }

        public async Task<CancelSubscriptionApiResponse> CancelSubscriptionAsync(CancellationToken ct = default)
        {
            // Unlike GetKeyAsync and ChangeServerAsync, no payload error check is made here, so
            // the caller must inspect Result itself.
            _logger.LogInfo("VpnApiClient", "Calling /cancel_sub_api endpoint");

            try
            {
                var url = await DynamicDomainManager.Instance.GetCancelSubscriptionEndpointAsync();
                var response = await MakeRequestAsync<CancelSubscriptionApiResponse>(url, isFullUrl: true, ct);
                // The Result value is logged whether it signals success or not.
                _logger.LogInfo("VpnApiClient", $"/cancel_sub_api response: result={response.Result}");
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("VpnApiClient", "/cancel_sub_api request failed", ex);
                throw;
            }
        }

        private static string GetVersionedEndpointName()
        {
            // Used only for log text; the actual URL comes from DynamicDomainManager.
            return "check_app_version";
        }

        public async Task<CheckAppVersionResponse?> CheckAppVersionAsync(CancellationToken ct = default)
        {
            var endpointName = GetVersionedEndpointName();
            _logger.LogInfo("VpnApiClient", $"Calling /{endpointName} endpoint");

            // Kept outside the try so the catch can attach the host; null if endpoint resolution
            // throws.
            string? requestUrl = null;
            try
            {
                // Dynamic domain: always request absolute URL
                var url = await DynamicDomainManager.Instance.GetCheckAppVersionEndpointAsync();
                requestUrl = url;
                // Never null in practice, because the helper swaps a JSON null body for an empty
                // response object.
                var response = await MakeCheckAppVersionRequestAsync(url, ct);

                _logger.LogInfo("VpnApiClient", $"/{endpointName} request successful");

                // A missing Update block is normal and is only logged; the response is still
                // returned.
                if (response?.Update != null)
                {
                    _logger.LogInfo("VpnApiClient", $"Update info: Title='{response.Update.UpdateTitle}', Type='{response.Update.UpdateType}', Link='{response.Update.UpdateLink}'");
                }
                else
                {
                    _logger.LogInfo("VpnApiClient", $"/{endpointName}: no update info returned");
                }

                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("VpnApiClient", $"/{endpointName} request failed", ex);
                // Tags the exception with the host, then rethrows it unchanged.
                ProblemDiagnosticContext.AttachApiHost(ex, requestUrl);
                throw;
            }
        }

        /// <summary>
        /// Works like MakeMainRequestAsync, except that only a timeout not caused by the caller is
        /// reported as "timeout", and the raw body is logged without passing through
        /// DesyncBackendLogRedaction.
        /// </summary>
        private async Task<CheckAppVersionResponse?> MakeCheckAppVersionRequestAsync(string url, CancellationToken ct)
        {
            var vendorId = _hwIdService.GetVendorId();
            var encryptedDeviceId = _crypto.EncodeDeviceData(vendorId, _config.AESKey);
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionInfo = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

            var requestBody = new EncryptedRequest
            {
                VendorId = encryptedDeviceId,
                VersionInfo = versionInfo
            };

            var bodyJson = JsonSerializer.Serialize(requestBody, _jsonOptions);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

            // Disposed when the method returns, after the response has been read.
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };

            request.Headers.Add(RequestHelper.GetHeader(1), authToken);
            request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            request.Headers.Add(RequestHelper.GetHeader(3), nonce);
            request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

            // Best effort: if computing or adding the HMAC throws, the request is sent without it.
            if (_encryptionService != null)
            {
                try
                {
                    var bodyBytes = Encoding.UTF8.GetBytes(bodyJson);
                    var hmac = _encryptionService.ComputeHmac(bodyBytes);
                    var hmacBase64 = Convert.ToBase64String(hmac);
                    request.Headers.Add(HmacHeaderName, hmacBase64);
                }
                catch { }
            }

            // The budget combines the caller's token with a deadline equal to _httpClient.Timeout,
            // and it covers both header receipt and the body read that follows.
            using var requestBudget = CreateApiRequestBudget(ct);
            // Fails fast if the caller's token is already cancelled, before any network work
            // begins.
            requestBudget.Token.ThrowIfCancellationRequested();
            HttpResponseMessage httpResponse;
            try
            {
                // ResponseHeadersRead lets SendAsync return once headers arrive, so the body read
                // is a separate step with its own "response_body" phase tag.
                httpResponse = await _httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, requestBudget.Token);
            }
            catch (HttpRequestException httpEx)
            {
                ProblemDiagnosticContext.AttachApiPhase(httpEx, "connect_headers");
                // Sorts the failure by its inner exception: AuthenticationException gives "tls", a
                // SocketException with HostNotFound gives "dns", and anything else, including no
                // inner exception at all (for example ConnectionRefused), gives "connect".
                var failType = httpEx.InnerException is System.Security.Authentication.AuthenticationException ? "tls"
                             : (httpEx.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode
                               == System.Net.Sockets.SocketError.HostNotFound ? "dns" : "connect";
                // Reports the failed host before rethrowing, so the domain manager can count it
                // against this URL.
                _config.DomainManager.OnApiFailure(url, failType);
                throw;
            }
            catch (OperationCanceledException cancelEx) when (!ct.IsCancellationRequested)
            {
                // The filter admits only cancellations the caller did not request, meaning the
                // budget deadline or the client timeout fired; a cancellation by the caller passes
                // up without any domain feedback.
                ProblemDiagnosticContext.AttachApiPhase(cancelEx, "connect_headers");
                _config.DomainManager.OnApiFailure(url, "timeout");
                throw;
            }

            using (httpResponse)
            {
                // The host is counted as reachable once headers arrive, even for a non-2xx status,
                // because it did answer.
                _config.DomainManager.OnApiSuccess(url);
                var responseJson = await ReadApiResponseBodyAsync(httpResponse, requestBudget.Token);
                FileLogger.Instance.LogInfo("VpnApiClient", $"[diag-raw] /check_app_version response: {responseJson}");

                if (!httpResponse.IsSuccessStatusCode)
                {
                    // Thrown outside the send try, so an HTTP error status is not reported as a
                    // domain failure; the message carries the code and body.
                    throw new HttpRequestException($"HTTP {(int)httpResponse.StatusCode}: {responseJson}", null, httpResponse.StatusCode);
                }

                // A JSON null body becomes an empty response object, while malformed JSON throws
                // JsonException to the caller.
                return JsonSerializer.Deserialize<CheckAppVersionResponse>(responseJson, _jsonOptions) ?? new CheckAppVersionResponse();
            }
        }

        private async Task<MainResponse?> MakeMainRequestAsync(
            string url,
            CancellationToken ct,
            bool cancellationIsTimeout)
        {
            // Encode device ID with AES
            var vendorId = _hwIdService.GetVendorId();
            // The device id is encoded with the configured AES key before being placed in the
            // body.
            var encryptedDeviceId = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // Same three-part version string as the other requests, with "1.0.0" when the assembly
            // has no version.
            var versionInfo = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

            var requestBody = new EncryptedRequest
            {
                VendorId = encryptedDeviceId,
                VersionInfo = versionInfo
            };

            var bodyJson = JsonSerializer.Serialize(requestBody, _jsonOptions);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            // The signature covers bodyJson exactly as serialized above.
            var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };

            // Same header order as every other signed request in this class.
            request.Headers.Add(RequestHelper.GetHeader(1), authToken);
            request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            request.Headers.Add(RequestHelper.GetHeader(3), nonce);
            request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

            // Add HMAC header for anti-tampering protection
            if (_encryptionService != null)
            {
                try
                {
                    var bodyBytes = Encoding.UTF8.GetBytes(bodyJson);
                    var hmac = _encryptionService.ComputeHmac(bodyBytes);
                    var hmacBase64 = Convert.ToBase64String(hmac);
                    request.Headers.Add(HmacHeaderName, hmacBase64);
                }
                catch
                {
                    // If HMAC computation fails, continue without it
                    // (degraded security but still functional)
                }
            }

            // Checks the caller's token before building the budget, so a request already cancelled
            // never reaches the network.
            ct.ThrowIfCancellationRequested();

            // Cancels after _httpClient.Timeout unless that timeout is infinite; disposed when the
            // method exits.
            using var requestBudget = CreateApiRequestBudget(ct);
            HttpResponseMessage httpResponse;
            try
            {
                httpResponse = await _httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, requestBudget.Token);
            }
            catch (HttpRequestException httpEx)
            {
                // The phase tag tells diagnostics that the failure came before any response
                // headers arrived.
                ProblemDiagnosticContext.AttachApiPhase(httpEx, "connect_headers");
                // Sorts the failure: an AuthenticationException inner exception gives "tls", a
                // SocketException with HostNotFound gives "dns", and anything else gives
                // "connect".
                var failType = httpEx.InnerException is System.Security.Authentication.AuthenticationException ? "tls"
                             : (httpEx.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode
                               == System.Net.Sockets.SocketError.HostNotFound ? "dns" : "connect";
                // Reports the failed host before rethrowing, so the domain manager can count it
                // against this URL.
                _config.DomainManager.OnApiFailure(url, failType);
                throw;
            }
            catch (OperationCanceledException cancelEx) when (!ct.IsCancellationRequested || cancellationIsTimeout)
            {
                // The filter also admits the caller's own cancellation when cancellationIsTimeout
                // is true; for example, a caller deadline that fires with the flag set is reported
                // as "timeout", while a plain user cancellation is not.
                ProblemDiagnosticContext.AttachApiPhase(cancelEx, "connect_headers");
                _config.DomainManager.OnApiFailure(url, "timeout");
                throw;
            }

            using (httpResponse)
            {
                // Success here means only that the host answered with headers; the status is
                // checked after the body is read.
                _config.DomainManager.OnApiSuccess(url);
                var responseJson = await ReadApiResponseBodyAsync(httpResponse, requestBudget.Token);
                // The body is passed through DesyncBackendLogRedaction.Redact before it reaches
                // the log or the exception message.
                FileLogger.Instance.LogInfo("VpnApiClient", $"[diag-raw] /main response: {DesyncBackendLogRedaction.Redact(responseJson)}");

                if (!httpResponse.IsSuccessStatusCode)
                {
                    // The HTTP status code is kept on the exception so callers can tell an error
                    // status apart from a transport failure.
                    throw new HttpRequestException($"HTTP {(int)httpResponse.StatusCode}: {DesyncBackendLogRedaction.Redact(responseJson)}", null, httpResponse.StatusCode);
                }

                // A JSON null body becomes an empty MainResponse, while malformed JSON throws
                // JsonException.
                return JsonSerializer.Deserialize<MainResponse>(responseJson, _jsonOptions) ?? new MainResponse();
            }
        }

        /// <summary>
        /// Returns a linked source that the caller must dispose; with Timeout at 15 seconds it
        /// cancels 15 seconds after creation, and with an infinite Timeout only the caller's token
        /// can cancel it.
        /// </summary>
        private CancellationTokenSource CreateApiRequestBudget(CancellationToken callerToken)
        {
            var budget = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
            if (_httpClient.Timeout != Timeout.InfiniteTimeSpan)
            {
                // Runs alongside the HttpClient's own Timeout on SendAsync; whichever fires first
                // cancels the send.
                budget.CancelAfter(_httpClient.Timeout);
            }
            return budget;
        }

        /// <summary>
        /// Adds the "response_body" phase to any read failure and rethrows it unchanged, so a
        /// stalled body can be told apart from a failed connect.
        /// </summary>
        private static async Task<string> ReadApiResponseBodyAsync(
            HttpResponseMessage response,
            CancellationToken token)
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

        public async Task<StOpenResponse?> StOpenAsync(CancellationToken ct = default)
        {
            try
            {
                // Any failure below, including caller cancellation, ends in null, which the log
                // text treats as a fallback to the native paywall.
                _logger.LogInfo("VpnApiClient", "Calling /st_open endpoint");

                // The URL comes from DynamicDomainManager like the other backend calls, but no
                // success or failure is reported to the domain manager.
                var url = await DynamicDomainManager.Instance.GetStOpenEndpointAsync();

                var vendorId = _hwIdService.GetVendorId();
                var encryptedDeviceId = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var versionInfo = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

                var requestBody = new EncryptedRequest
                {
                    VendorId = encryptedDeviceId,
                    VersionInfo = versionInfo
                };

                var bodyJson = JsonSerializer.Serialize(requestBody, _jsonOptions);
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                var nonce = _crypto.GenerateNonce();
                var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                };

                request.Headers.Add(RequestHelper.GetHeader(1), authToken);
                request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
                request.Headers.Add(RequestHelper.GetHeader(3), nonce);
                request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

                // Best effort: any exception while computing or adding the HMAC is swallowed and
                // the request is sent without it.
                if (_encryptionService != null)
                {
                    try
                    {
                        var bodyBytes = Encoding.UTF8.GetBytes(bodyJson);
                        var hmac = _encryptionService.ComputeHmac(bodyBytes);
                        var hmacBase64 = Convert.ToBase64String(hmac);
                        request.Headers.Add(HmacHeaderName, hmacBase64);
                    }
                    catch { }
                }

                // Bounded only by the HttpClient's own timeout; there is no linked budget here.
                var httpResponse = await _httpClient.SendAsync(request, ct);
                var responseJson = await httpResponse.Content.ReadAsStringAsync(ct);

                if (!httpResponse.IsSuccessStatusCode)
                {
                    // A non-success status returns null instead of throwing, and the body is
                    // ignored.
                    _logger.LogWarning("VpnApiClient", $"/st_open HTTP {(int)httpResponse.StatusCode} — fallback to native paywall");
                    return null;
                }

                var result = JsonSerializer.Deserialize<StOpenResponse>(responseJson, _jsonOptions);
                // Logs only whether a link is present, never the link itself.
                _logger.LogInfo("VpnApiClient", $"/st_open response: result={result?.Result}, store={result?.Store}, hasLink={!string.IsNullOrEmpty(result?.Link)}");
                return result;
            }
            catch (Exception ex)
            {
                // Every exception type is logged as a warning and swallowed, so callers never see
                // a throw from this method.
                _logger.LogWarning("VpnApiClient", $"/st_open failed: {ex.Message} — fallback to native paywall");
                return null;
            }
        }

        public async Task<ActivateModeResponse?> ActivateModeAsync(string papiUrl, string tariffType, CancellationToken ct = default)
        {
            // Goes to papiUrl as given by the caller, not to a DynamicDomainManager endpoint, and
            // signs with PAPISecretKey instead of SecretKey.
            _logger.LogSafe("VpnApiClient", $"Calling PAPI activateMode (tariffType: {tariffType})");

            try
            {
                // Encode device ID with AES
                var vendorId = _hwIdService.GetVendorId();
                // The device id here goes through SytaRo.EncryptAes rather than
                // CryptoService.EncodeDeviceData, so it is not the same encoding the backend calls
                // send.
                var encryptedDeviceId = TalriRia.Services.Security.SytaRo.EncryptAes(5, vendorId);

                // The same encoded id fills both PayType and User, and SubscribeName is always
                // "c".
                var requestBody = new ActivateModeRequest
                {
                    SubscribeType = tariffType,
                    PayType = encryptedDeviceId,
                    SubscribeName = "c",
                    User = encryptedDeviceId
                };

                var bodyJson = JsonSerializer.Serialize(requestBody, _jsonOptions);

                // PAPI signs with its own secret key
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                var nonce = _crypto.GenerateNonce();
                // The token is computed over bodyJson with the PAPI secret; the other backend
                // requests use SecretKey instead.
                var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.PAPISecretKey);

                var request = new HttpRequestMessage(HttpMethod.Post, papiUrl)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                };

                // Only the three signing headers are sent: there is no client-string header and no
                // HMAC header.
                request.Headers.Add(RequestHelper.GetHeader(1), authToken);
                request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
                request.Headers.Add(RequestHelper.GetHeader(3), nonce);

                _logger.LogInfo("VpnApiClient", $"PAPI request prepared with auth token");

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Adds a 15-second deadline on top of the caller's token, and it covers both the
                // send and the body read.
                cts.CancelAfter(TimeSpan.FromSeconds(15)); // 15s timeout for slow connections

                // The HTTP status is never checked; the body is parsed whatever the code, so
                // IsSuccess on the parsed result is what decides the outcome.
                var httpResponse = await _httpClient.SendAsync(request, cts.Token);
                var responseBytes = await httpResponse.Content.ReadAsByteArrayAsync(cts.Token);
                var responseJson = Encoding.UTF8.GetString(responseBytes);

                _logger.LogInfo("VpnApiClient", $"PAPI response received (status: {httpResponse.StatusCode})");

                var result = JsonSerializer.Deserialize<ActivateModeResponse>(responseJson, _jsonOptions);

                if (result == null)
                {
                    // Thrown only for a literal JSON null body; the catch below logs it and
                    // rethrows it unchanged.
                    throw new ApiException("Failed to parse PAPI response");
                }

                // A failed activation is logged but still returned, so callers must check
                // IsSuccess themselves.
                if (!result.IsSuccess())
                {
                    _logger.LogError("VpnApiClient", $"PAPI activation failed: {result.GetErrorMessage()}", null);
                }
                else
                {
                    _logger.LogSafe("VpnApiClient", "PAPI activation successful, payment link generated");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Every exception, including JsonException and cancellation, is logged and
                // rethrown without being wrapped.
                _logger.LogError("VpnApiClient", "PAPI activateMode failed", ex);
                throw;
            }
        }

        public async Task<string?> FetchGeoipAsync(CancellationToken ct = default)
        {
            // Makes up to three attempts and returns the raw JSON text of the first successful
            // one.
            _logger.LogInfo("VpnApiClient", "Calling /geoip endpoint");

            // Each entry is the wait before that attempt, and the array length sets the number of
            // attempts; attempt 2 waits 3000 ms and logs "retry 2/2", so the total added wait is 4
            // seconds.
            var delaysMs = new[] { 0, 1000, 3000 };
            var attempt = 0;

            while (attempt < delaysMs.Length)
            {
                if (attempt > 0)
                {
                    _logger.LogInfo("VpnApiClient", $"/geoip retry {attempt}/{delaysMs.Length - 1} after {delaysMs[attempt]}ms");
                    // Runs outside the try, so cancelling during the wait throws straight to the
                    // caller.
                    await Task.Delay(delaysMs[attempt], ct);
                }

                try
                {
                    // The body, timestamp and nonce are rebuilt on every attempt, so each retry
                    // carries a fresh signature; no VersionInfo is set for this endpoint.
                    var vendorId = _hwIdService.GetVendorId();
                    var encryptedDeviceId = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

                    var requestBody = new EncryptedRequest { VendorId = encryptedDeviceId };

                    var bodyJson = JsonSerializer.Serialize(requestBody, _jsonOptions);
                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                    var nonce = _crypto.GenerateNonce();
                    var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

                    // The endpoint is looked up again on every attempt, so a retry can reach a
                    // different domain.
                    var url = await DynamicDomainManager.Instance.GetGeoipEndpointAsync();
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json")
                    };

                    request.Headers.Add(RequestHelper.GetHeader(1), authToken);
                    request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
                    request.Headers.Add(RequestHelper.GetHeader(3), nonce);
                    request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

                    // Best effort: if the HMAC cannot be computed or added, the attempt is sent
                    // without it.
                    if (_encryptionService != null)
                    {
                        try
                        {
                            var bodyBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
                            var hmac = _encryptionService.ComputeHmac(bodyBytes);
                            request.Headers.Add(HmacHeaderName, Convert.ToBase64String(hmac));
                        }
                        catch { }
                    }

                    // Bounded only by the HttpClient's timeout; nothing is reported to the domain
                    // manager on success or failure.
                    var httpResponse = await _httpClient.SendAsync(request, ct);

                    // A non-success status is logged and falls through to the next attempt.
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        _logger.LogWarning("VpnApiClient", $"/geoip HTTP {(int)httpResponse.StatusCode} on attempt {attempt}");
                    }
                    else
                    {
                        // Returned without parsing; the caller interprets the JSON.
                        var json = await httpResponse.Content.ReadAsStringAsync(ct);
                        _logger.LogInfo("VpnApiClient", $"/geoip success: {json.Length} bytes");
                        return json;
                    }
                }
                catch (TaskCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a cancellation that comes from the caller's token stops the retries; a
                    // client timeout fails this filter and is retried as an ordinary failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // All other exceptions use up the attempt and move on to the next one.
                    _logger.LogWarning("VpnApiClient", $"/geoip attempt {attempt} failed: {ex.Message}");
                }

                attempt++;
            }

            // Reached only after every attempt failed without the caller cancelling.
            _logger.LogError("VpnApiClient", "/geoip all retries exhausted", null);
            return null;
        }

        /// <summary>
        /// When isFullUrl is false, the endpoint is appended to _config.GetBaseUrlAsync() with no
        /// separator added, so the base and the endpoint must agree on the slash between them.
        /// </summary>
        private async Task<TResponse> MakeRequestAsync<TResponse>(string endpoint, bool isFullUrl = false, CancellationToken ct = default)
        {
            // Set only once the URL is known, so failures earlier (device id, encoding, signing)
            // are not reported to the domain manager.
            string? feedbackHost = null;
            try
            {
                // Get device ID
                var vendorId = _hwIdService.GetVendorId();
                // Logs that an id was obtained without logging the id.
                _logger.LogSafe("VpnApiClient", "Device ID obtained from hardware ID service");

                // Encode device ID with AES
                var encryptedDeviceId = _crypto.EncodeDeviceData(vendorId, _config.AESKey);

                _logger.LogInfo("VpnApiClient", "Device ID encoded successfully");

                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var versionInfo = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";

                var requestBody = new EncryptedRequest
                {
                    VendorId = encryptedDeviceId,
                    VersionInfo = versionInfo
                };

                var bodyJson = JsonSerializer.Serialize(requestBody, _jsonOptions);
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                var nonce = _crypto.GenerateNonce();

                // Logs the nonce length, not the nonce.
                _logger.LogInfo("VpnApiClient", $"Request timestamp: {timestamp}, nonce length: {nonce.Length}");

                var authToken = _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey);

                _logger.LogSafe("VpnApiClient", "Auth token generated successfully");

                // feedbackHost holds the full URL and is what later success or failure reports are
                // keyed on.
                var url = isFullUrl ? endpoint : (await _config.GetBaseUrlAsync()) + endpoint;
                feedbackHost = url;
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
                };

                // Same header order as every other signed request in this class.
                request.Headers.Add(RequestHelper.GetHeader(1), authToken);
                request.Headers.Add(RequestHelper.GetHeader(2), timestamp);
                request.Headers.Add(RequestHelper.GetHeader(3), nonce);
                request.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

                // Add HMAC header for anti-tampering protection
                if (_encryptionService != null)
                {
                    // Unlike the other helpers, a failure here is logged as a warning, but the
                    // request is still sent without the header.
                    try
                    {
                        var bodyBytes = Encoding.UTF8.GetBytes(bodyJson);
                        var hmac = _encryptionService.ComputeHmac(bodyBytes);
                        var hmacBase64 = Convert.ToBase64String(hmac);
                        request.Headers.Add(HmacHeaderName, hmacBase64);
                        _logger.LogDebug("VpnApiClient", "✓ HMAC header added to request");
                    }
                    catch (Exception hmacEx)
                    {
                        _logger.LogWarning("VpnApiClient", $"Failed to compute HMAC: {hmacEx.Message}");
                    }
                }

                // Logs the endpoint argument, which is the full URL whenever isFullUrl is true.
                _logger.LogSafe("VpnApiClient", $"Sending POST request to {endpoint}");

                // Send HTTP request
                var response = await _httpClient.SendAsync(request, ct);
                // The host is marked healthy as soon as any response arrives, before the status or
                // HMAC checks; feedbackHost already equals url at this point.
                _config.DomainManager.OnApiSuccess(feedbackHost ?? url);
                // Kept as raw bytes so the response HMAC is computed over exactly what was
                // received, not over a re-encoded string.
                var responseBytes = await response.Content.ReadAsByteArrayAsync(ct);
                var responseJson = Encoding.UTF8.GetString(responseBytes);

                // Logs the status and body length before the HMAC and status checks run.
                _logger.LogInfo("VpnApiClient", $"Response received: status={response.StatusCode}, bodyLength={responseJson.Length}");

                // Verify response HMAC if present
                if (_encryptionService != null && response.Headers.TryGetValues("X-Response-HMAC", out var hmacValues))
                {
                    // Runs before the status check, so a mismatched HMAC throws even on an error
                    // status; without the header, or without an EncryptionService, no check
                    // happens.
                    try
                    {
                        // Only the first value of the header is used; bad base64 throws
                        // FormatException, which is caught below.
                        var receivedHmac = Convert.FromBase64String(hmacValues.First());
                        var computedHmac = _encryptionService.ComputeHmac(responseBytes);

                        // Both arrays must have the same length and the same bytes to pass.
                        if (!ConstantTimeEquals(receivedHmac, computedHmac))
                        {
                            _logger.LogError("VpnApiClient", "Response HMAC verification FAILED - possible tampering!", null);
                            // Sits inside a try that catches only FormatException, so this
                            // ApiException escapes to the outer catch (ApiException) and is
                            // rethrown as it is; StatusCode 0 marks it as not an HTTP status.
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
                        // Only malformed base64 skips verification; a well-formed but wrong value
                        // is rejected above.
                        _logger.LogWarning("VpnApiClient", "Invalid HMAC header format, skipping verification");
                    }
                }

                if (!response.IsSuccessStatusCode)
                {
                    // What follows tries to read the body as an ErrorResponse so the server's own
                    // Title and Message can reach the user.
                    _logger.LogWarning("VpnApiClient", $"Non-success status code: {response.StatusCode}");

                    try
                    {
                        // A body that is not JSON throws JsonException, which the empty catch
                        // below absorbs, so control falls to the generic throw.
                        var serverError = JsonSerializer.Deserialize<ErrorResponse>(responseJson, _jsonOptions);
                        if (serverError != null)
                        {
                            // An exact match on this Request literal yields the fixed auth-failure
                            // exception; any other value passes along the server's Title and
                            // Message.
                            if (serverError.Request == "Success request!")
                            {
                                throw new ApiException("Auth validation failed")
                                {
                                    StatusCode = (int)response.StatusCode,
                                    Title = "Ошибка аутентификации",
                                    ApiMessage = "Не удалось аутентифицировать запрос. Проверьте настройки."
                                };
                            }
                            else
                            {
                                throw new ApiException($"Server returned {response.StatusCode}")
                                {
                                    StatusCode = (int)response.StatusCode,
                                    Title = serverError.Title,
                                    ApiMessage = serverError.Message
                                };
                            }
                        }
                    }
                    catch (JsonException) { }

                    // Reached when the body is not JSON or deserializes to null; the raw body is
                    // included in the message.
                    throw new ApiException($"Server returned {response.StatusCode}: {responseJson}")
                    {
                        StatusCode = (int)response.StatusCode
                    };
                }

                // Both log lines redact the body, and they run only for success statuses.
                _logger.LogDebug("VpnApiClient", "RAW Response (" + endpoint + "): " + DesyncBackendLogRedaction.Redact(responseJson));
                FileLogger.Instance.LogInfo("VpnApiClient", $"[diag-raw] {endpoint} response: {DesyncBackendLogRedaction.Redact(responseJson)}");

                try
                {
                    // Parse failures are kept apart here: a JSON null body gives a plain
                    // ApiException, while malformed JSON gives code 1001 with a user-facing
                    // message.
                    var result = JsonSerializer.Deserialize<TResponse>(responseJson, _jsonOptions);

                    if (result == null)
                    {
                        // Not a JsonException, so it passes the catch below and reaches the outer
                        // catch (ApiException), which rethrows it.
                        throw new ApiException("Failed to parse API response");
                    }

                    return result;
                }
                catch (JsonException jsonEx)
                {
                    // Logs the parser's message together with the endpoint before wrapping the
                    // exception.
                    _logger.LogError("VpnApiClient", "JSON parsing error for " + endpoint + ": " + jsonEx.Message, jsonEx);
                    throw new ApiException($"Failed to parse API response from {endpoint}", jsonEx)
                    {
                        StatusCode = 1001,
                        Title = "Ошибка обработки данных",
                        ApiMessage = "Не удалось обработать ответ сервера. Попробуйте позже."
                    };
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Record API failure for domain manager degradation tracking
                if (feedbackHost != null)
                {
                    // Same sorting as the budgeted senders: "tls" for an AuthenticationException
                    // inner exception, "dns" for HostNotFound, and "connect" otherwise.
                    var failType = httpEx.InnerException is System.Security.Authentication.AuthenticationException ? "tls"
                                 : (httpEx.InnerException as System.Net.Sockets.SocketException)?.SocketErrorCode
                                   == System.Net.Sockets.SocketError.HostNotFound ? "dns" : "connect";
                    // Reports the failed host before wrapping, so the domain manager can count it
                    // against this URL.
                    _config.DomainManager.OnApiFailure(feedbackHost, failType);
                }
                _logger.LogError("VpnApiClient", "HTTP request failed", httpEx);
                // Wraps the failure so callers catch only ApiException, and keeps the original as
                // the inner exception.
                throw new ApiException("Network request failed", httpEx)
                {
                    ApiMessage = "Проверьте подключение к интернету"
                };
            }
            catch (TaskCanceledException cancelEx) when (cancelEx.CancellationToken == ct)
            {
                // Matched when the exception's token is the caller's own, which is treated as user
                // cancellation: no domain feedback, and rethrown as it is.
                _logger.LogWarning("VpnApiClient", "Request cancelled by user");
                throw;
            }
            catch (TaskCanceledException timeoutEx)
            {
                // Any other TaskCanceledException, such as the HttpClient timeout, is counted as a
                // "timeout" for the host when one is known.
                if (feedbackHost != null)
                {
                    _config.DomainManager.OnApiFailure(feedbackHost, "timeout");
                }
                _logger.LogError("VpnApiClient", "Request timeout", timeoutEx);
                // Wraps the timeout so callers see an ApiException, with the original kept as the
                // inner exception.
                throw new ApiException("Request timeout", timeoutEx)
                {
                    ApiMessage = "Превышено время ожидания ответа от сервера"
                };
            }
            catch (ApiException)
            {
                // Lets the ApiExceptions built above pass through, instead of being wrapped again
                // by the generic catch below.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError("VpnApiClient", "Unexpected error in MakeRequestAsync", ex);
                // Anything left over is wrapped, keeping the original as the inner exception and
                // its text in the message.
                throw new ApiException($"Unexpected error: {ex.Message}", ex);
            }
        }

        // Constant-time comparison to prevent timing attacks
        private bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            // The lengths are compared first; only a length difference returns early, so timing
            // shows length but not content.
            if (a.Length != b.Length)
                return false;

            var result = 0;
            // Every byte pair is visited even after a difference has been found.
            for (int i = 0; i < a.Length; i++)
            {
                // Any differing bit sticks in result: {1,2} against {1,3} gives 0 after the first
                // pair and 2^3 = 1 after the second, so the method returns false.
                result |= a[i] ^ b[i];
            }

            return result == 0;
        }
    }
}
