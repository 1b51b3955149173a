/*
 * Sends a user's support message to an HTTP endpoint and reports the outcome as a
 * SendMessageResult instead of throwing. SendMessageAsync checks the URL, text and device ID,
 * encodes the device ID with DataEncoder, gets an auth token from AuthProvider, serializes the
 * request to JSON, signs those exact bytes with an HMAC from EncryptionService and POSTs them with
 * both headers. The reply is read into SendMessageResponse, whose ActualResponse takes either of
 * two fields. The URL may be absent at construction and supplied later through UpdateApiUrl; until
 * then every send fails validation.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Services.Crypto;
using TalriRia.Services.Security;

namespace TalriRia.Services
{
    public class SupportApiService
    {
        /// <summary>
        /// Owned by this instance, with its own handler and a 30-second timeout; that timeout
        /// reaches SendMessageAsync as a TaskCanceledException while the caller's token is not
        /// cancelled.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly DataEncoder _dataEncoder;
        private readonly AuthProvider _authProvider;
        private readonly EncryptionService _encryptionService;
        /// <summary>
        /// Null or blank until set; it is read on each send, so an UpdateApiUrl call takes effect
        /// on the next message.
        /// </summary>
        private string? _apiUrl;

        /// <summary>
        /// Header carrying the base64 HMAC of the request body, added only when the HMAC could be
        /// computed.
        /// </summary>
        private const string HmacHeaderName = "X-Message-HMAC";

        /// <summary>
        /// Both arguments are optional: a null URL leaves sending disabled until UpdateApiUrl is
        /// called, and a null encryption service is replaced by a new default instance.
        /// </summary>
        public SupportApiService(string? apiUrl = null, EncryptionService? encryptionService = null)
        {
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            _dataEncoder = new DataEncoder("<support-encoding-key>");
            _authProvider = new AuthProvider();
            _encryptionService = encryptionService ?? new EncryptionService();

            _apiUrl = apiUrl;

            // Only whether a URL was given is logged, not its value.
            FileLogger.Instance.LogSafe(GetType().Name, $"✓ Initialized (URL: {(apiUrl != null ? "provided" : "null, will be updated")}, Encryption: AES-256-GCM)");
        }

        /// <summary>
        /// Passing null or blank makes later sends fail with ValidationError again.
        /// </summary>
        public void UpdateApiUrl(string? apiUrl)
        {
            _apiUrl = apiUrl;
            FileLogger.Instance.LogSafe(GetType().Name, $"API URL updated ({(apiUrl != null ? "success" : "null")})");
        }

        /// <summary>
        /// Checks run in the order URL, text, device ID, so a missing URL is reported even when the
        /// text is empty. Each handled failure returns a Failure with an error type and a Russian
        /// message for the user; the outer catch turns anything else into UnknownError.
        /// </summary>
        public async Task<SendMessageResult> SendMessageAsync(string messageText, string deviceId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(_apiUrl))
            {
                FileLogger.Instance.LogWarning(GetType().Name, "Support API URL is not available");
                return SendMessageResult.Failure(SendMessageErrorType.ValidationError,
                    "Пожалуйста, перезапустите приложение и дождитесь завершения загрузки данных для активации функции поддержки.");
            }

            if (string.IsNullOrWhiteSpace(messageText))
            {
                return SendMessageResult.Failure(SendMessageErrorType.ValidationError, "Сообщение не может быть пустым");
            }

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return SendMessageResult.Failure(SendMessageErrorType.ValidationError, "Device ID не может быть пустым");
            }

            // The first 8 of the 32 hex digits of a new GUID, used only as a tag that ties this
            // call's log lines together.
            var requestId = Guid.NewGuid().ToString("N").Substring(0, 8);

            try
            {
                // Math.Min keeps Substring in range for texts shorter than 50 characters.
                FileLogger.Instance.LogInfo(GetType().Name, $"[{requestId}] Sending message: {messageText.Substring(0, Math.Min(50, messageText.Length))}...");
                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Full message text: {messageText}");

                string encodedDeviceId;
                // An encoding error stops the send before any network traffic and is reported as
                // EncryptionError.
                try
                {
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Encoding device ID...");
                    encodedDeviceId = _dataEncoder.EncodeData(deviceId);
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Device ID encoded successfully");
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] Encoding failed", ex);
                    return SendMessageResult.Failure(SendMessageErrorType.EncryptionError, "Ошибка кодирования данных");
                }

                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Generating auth token...");
                var authToken = _authProvider.GetSignature();
                // Only the token length is logged.
                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Auth token generated ({authToken.Length} chars)");

                // The server receives the encoded device ID in vendor_id, not the raw one.
                var requestBody = new SendMessageRequest
                {
                    VendorId = encodedDeviceId,
                    MessageText = messageText
                };

                // The JsonPropertyName attributes on SendMessageRequest override this naming
                // policy, so the keys are vendor_id and message_text either way.
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                };

                var jsonPayload = JsonSerializer.Serialize(requestBody, jsonOptions);
                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] JSON payload prepared: {jsonPayload.Length} bytes");

                // The HMAC is optional: if computing it throws, the message is still sent, just
                // without the header.
                string? hmacSignature = null;
                try
                {
                    // The HMAC covers the UTF-8 bytes of the same jsonPayload string that
                    // StringContent sends as UTF-8, so the receiver can recompute it over the body
                    // it got; changing the body after this point would break the match.
                    var payloadBytes = Encoding.UTF8.GetBytes(jsonPayload);
                    hmacSignature = Convert.ToBase64String(_encryptionService.ComputeHmac(payloadBytes));
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] ✓ HMAC computed for message integrity");
                }
                catch (Exception hmacEx)
                {
                    FileLogger.Instance.LogWarning(GetType().Name, $"[{requestId}] Failed to compute HMAC: {hmacEx.Message}");
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl);
                request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                // The header name comes from RequestHelper; Headers.Add throws on a name or value
                // it rejects, which ends in the outer catch as UnknownError.
                request.Headers.Add(RequestHelper.GetHeader(HeaderType.Auth), authToken);

                if (!string.IsNullOrEmpty(hmacSignature))
                {
                    request.Headers.Add(HmacHeaderName, hmacSignature);
                }

                FileLogger.Instance.LogSafe(GetType().Name, $"[{requestId}] ✓ Support API request prepared (Auth + HMAC), URL: {_apiUrl}");

                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Sending HTTP POST request...");

                HttpResponseMessage response;
                try
                {
                    // The filtered catch must come first: cancellation of the caller's token
                    // becomes Cancelled, while any other TaskCanceledException, such as
                    // HttpClient's own timeout, becomes Timeout. Connection failures arrive as
                    // HttpRequestException and become NetworkError.
                    response = await _httpClient.SendAsync(request, cancellationToken);
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] HTTP response received: {(int)response.StatusCode} {response.StatusCode}");
                }
                catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    FileLogger.Instance.LogInfo(GetType().Name, $"[{requestId}] Request cancelled by user");
                    return SendMessageResult.Failure(SendMessageErrorType.Cancelled, "Запрос отменен");
                }
                catch (TaskCanceledException ex)
                {
                    FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] Request timeout", ex);
                    return SendMessageResult.Failure(SendMessageErrorType.Timeout, "Превышено время ожидания ответа от сервера");
                }
                catch (HttpRequestException ex)
                {
                    FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] Network error", ex);
                    return SendMessageResult.Failure(SendMessageErrorType.NetworkError, "Ошибка сети. Проверьте подключение к интернету");
                }

                // Every non-2xx status maps to ServerError and only the message differs; the
                // listed codes get their own text, and any other, e.g. 404, yields "Ошибка сервера
                // (404). Попробуйте позже". The error body is read only for the debug log.
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);
                    FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] HTTP {(int)response.StatusCode} {response.StatusCode} error");
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Error response body: {errorBody}");

                    return response.StatusCode switch
                    {
                        System.Net.HttpStatusCode.Unauthorized =>
                            SendMessageResult.Failure(SendMessageErrorType.ServerError, "Ошибка авторизации (401). Обратитесь в поддержку"),
                        System.Net.HttpStatusCode.Forbidden =>
                            SendMessageResult.Failure(SendMessageErrorType.ServerError, "Доступ запрещен (403). Обратитесь в поддержку"),
                        System.Net.HttpStatusCode.TooManyRequests =>
                            SendMessageResult.Failure(SendMessageErrorType.ServerError, "Слишком много запросов (429). Попробуйте позже"),
                        System.Net.HttpStatusCode.ServiceUnavailable =>
                            SendMessageResult.Failure(SendMessageErrorType.ServerError, "Сервер временно недоступен (503). Попробуйте позже"),
                        System.Net.HttpStatusCode.InternalServerError =>
                            SendMessageResult.Failure(SendMessageErrorType.ServerError, "Внутренняя ошибка сервера (500). Попробуйте позже"),
                        _ =>
                            SendMessageResult.Failure(SendMessageErrorType.ServerError, $"Ошибка сервера ({(int)response.StatusCode}). Попробуйте позже")
                    };
                }

                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Reading response body...");
                // Cancellation while reading a body, here or in the error branch above, is not
                // mapped to Cancelled; its exception reaches the outer catch as UnknownError.
                var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                // The debug log shows at most the first 200 characters.
                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Response body: {responseBody.Substring(0, Math.Min(200, responseBody.Length))}...");

                // An empty or whitespace body is a ParsingError, checked before JSON parsing.
                if (string.IsNullOrWhiteSpace(responseBody))
                {
                    FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] Empty response from server");
                    return SendMessageResult.Failure(SendMessageErrorType.ParsingError, "Сервер вернул пустой ответ");
                }

                SendMessageResponse? parsedResponse;
                try
                {
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Parsing JSON response...");
                    // Case-insensitive matching also accepts keys such as "Response"; malformed
                    // JSON becomes ParsingError, and a body of the literal null deserializes to
                    // null, which the next check catches.
                    parsedResponse = JsonSerializer.Deserialize<SendMessageResponse>(responseBody, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                        PropertyNameCaseInsensitive = true
                    });
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] JSON parsed successfully");
                }
                catch (JsonException ex)
                {
                    FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] JSON parsing failed", ex);
                    return SendMessageResult.Failure(SendMessageErrorType.ParsingError, "Ошибка разбора ответа сервера");
                }

                // Success needs text in response or request; an object with both missing or blank,
                // e.g. {"result":1}, is a ParsingError.
                if (parsedResponse == null || string.IsNullOrWhiteSpace(parsedResponse.ActualResponse))
                {
                    FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] Invalid response structure (both 'response' and 'request' fields are empty)");
                    FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Parsed data: Response={parsedResponse?.Response ?? "null"}, Request={parsedResponse?.Request ?? "null"}");
                    return SendMessageResult.Failure(SendMessageErrorType.ParsingError, "Некорректный формат ответа сервера");
                }

                FileLogger.Instance.LogInfo(GetType().Name, $"[{requestId}] Message sent successfully, response: {parsedResponse.ActualResponse.Substring(0, Math.Min(50, parsedResponse.ActualResponse.Length))}...");
                FileLogger.Instance.LogDebug(GetType().Name, $"[{requestId}] Full response: {parsedResponse.ActualResponse}");
                // The returned text is ActualResponse, so a reply with only request filled still
                // succeeds.
                return SendMessageResult.Success(parsedResponse.ActualResponse);
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError(GetType().Name, $"[{requestId}] Unexpected error", ex);
                return SendMessageResult.Failure(SendMessageErrorType.UnknownError, $"Неизвестная ошибка: {ex.Message}");
            }
        }

        /// <summary>
        /// Releases the owned HttpClient together with its handler; later sends end in
        /// UnknownError.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Built only through Success or Failure, because the constructor is private and the init
    /// setters need an object initializer inside this class. ErrorMessage is null on success and
    /// ResponseText is null on failure.
    /// </summary>
    public class SendMessageResult
    {
        public bool IsSuccess { get; init; }
        public SendMessageErrorType ErrorType { get; init; }
        public string ErrorMessage { get; init; }
        public string? ResponseText { get; init; }

        private SendMessageResult()
        {
        }

        public static SendMessageResult Success(string responseText)
        {
            return new SendMessageResult
            {
                IsSuccess = true,
                ErrorType = SendMessageErrorType.None,
                ResponseText = responseText
            };
        }

        public static SendMessageResult Failure(SendMessageErrorType errorType, string errorMessage)
        {
            return new SendMessageResult
            {
                IsSuccess = false,
                ErrorType = errorType,
                ErrorMessage = errorMessage
            };
        }
    }

    /// <summary>
    /// Wire format of the POST body.
    /// </summary>
    internal class SendMessageRequest
    {
        [JsonPropertyName("vendor_id")]
        public string VendorId { get; set; } = string.Empty;

        [JsonPropertyName("message_text")]
        public string MessageText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reply body; the server's text may arrive in either field.
    /// </summary>
    internal class SendMessageResponse
    {
        [JsonPropertyName("response")]
        public string? Response { get; set; }

        [JsonPropertyName("request")]
        public string? Request { get; set; }

        /// <summary>
        /// Prefers response and falls back to request when response is null or whitespace;
        /// JsonIgnore keeps this out of serialization. Example: {"response":" ","request":"ok"}
        /// gives "ok".
        /// </summary>
        [JsonIgnore]
        public string? ActualResponse => string.IsNullOrWhiteSpace(Response) ? Request : Response;
    }
}
