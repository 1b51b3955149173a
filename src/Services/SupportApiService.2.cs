using System;
using System.Net;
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
    /// <summary>
    /// API service for MivoVex support endpoints
    /// Handles encrypted support messages with Auth token
    /// </summary>
    public class SupportApiService
    {
        private readonly HttpClient _httpClient;
        private readonly DataEncoder _dataEncoder;
        private readonly AuthProvider _authProvider;
        private readonly EncryptionService _encryptionService;
        private string _apiUrl;

        // HMAC header name for message integrity verification
        private const string HmacHeaderName = "X-Message-HMAC";

        /// <summary>
        /// Initialize Support API service
        /// </summary>
        /// <param name="apiUrl">Support API endpoint URL</param>
        /// <param name="encryptionService">Encryption service for HMAC signing</param>
        public SupportApiService(string? apiUrl = null, EncryptionService? encryptionService = null)
        {
            // Setup HttpClient
            _httpClient = new HttpClient(new HttpClientHandler())
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // Setup crypto providers
            _dataEncoder = new DataEncoder(SytaRo.TokenSupportAes);
            _authProvider = new AuthProvider();
            _encryptionService = encryptionService ?? new EncryptionService();
            _apiUrl = apiUrl; // Store support API URL (provided from ConfigParams)

            TalriRia.Services.FileLogger.Instance.LogSafe("SupportApiService",
                $"✓ Initialized (URL: {(apiUrl != null ? "provided" : "null, will be updated")}, Encryption: AES-256-GCM)");
        }

        /// <summary>
        /// Update API URL (e.g., after config fetch)
        /// </summary>
        public void UpdateApiUrl(string? apiUrl)
        {
            _apiUrl = apiUrl;
            TalriRia.Services.FileLogger.Instance.LogSafe("SupportApiService", $"API URL updated ({(apiUrl != null ? "success" : "null")})");
        }

        /// <summary>
        /// Send support message to server
        /// </summary>
        /// <param name="messageText">User message</param>
        /// <param name="deviceId">Hardware-based Device ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Support team response text with detailed result</returns>
        public async Task<SendMessageResult> SendMessageAsync(
            string messageText,
            string deviceId,
            CancellationToken cancellationToken = default)
        {
            // ✅ Проверка API URL
            if (string.IsNullOrWhiteSpace(_apiUrl))
            {
                TalriRia.Services.FileLogger.Instance.LogWarning("SupportApiService", "Support API URL is not available");
                return SendMessageResult.Failure(
                    SendMessageErrorType.ValidationError,
                    "Пожалуйста, перезапустите приложение и дождитесь завершения загрузки данных для активации функции поддержки."
                );
            }

            // ✅ Валидация входных данных
            if (string.IsNullOrWhiteSpace(messageText))
            {
                return SendMessageResult.Failure(
                    SendMessageErrorType.ValidationError,
                    "Сообщение не может быть пустым"
                );
            }

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return SendMessageResult.Failure(
                    SendMessageErrorType.ValidationError,
                    "Device ID не может быть пустым"
                );
            }

            // Generate correlation ID for tracking request
            var requestId = Guid.NewGuid().ToString("N")[..8];

            try
            {
                // Log start of message sending
                TalriRia.Services.FileLogger.Instance.LogInfo("SupportApiService",
                    $"[{requestId}] Sending message: {messageText[..Math.Min(50, messageText.Length)]}...");

                // Log full message text (debug level)
                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] Full message text: {messageText}");

                // ✅ Encoding (AES-256-GCM) - only device_id is encoded
                string encodedVendorId;

                try
                {
                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] Encoding device ID...");

                    encodedVendorId = _dataEncoder.EncodeData(deviceId);

                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] Device ID encoded successfully");
                }
                catch (Exception ex)
                {
                    TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                        $"[{requestId}] Encoding failed", ex);

                    return SendMessageResult.Failure(
                        SendMessageErrorType.EncryptionError,
                        "Ошибка кодирования данных"
                    );
                }

                // ✅ Get auth token and headers
                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] Generating auth token...");

                var authToken = _authProvider.GetSignature();

                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] Auth token generated ({authToken?.Length ?? 0} chars)");

                // ✅ Prepare JSON payload with message text in plaintext
                var requestData = new SendMessageRequest
                {
                    VendorId = encodedVendorId,
                    MessageText = messageText
                };

                var jsonPayload = JsonSerializer.Serialize(requestData, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                });

                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] JSON payload prepared: {jsonPayload.Length} bytes");

                // Compute HMAC of JSON payload for message integrity
                string? hmacSignature = null;
                try
                {
                    var payloadBytes = Encoding.UTF8.GetBytes(jsonPayload);
                    hmacSignature = Convert.ToBase64String(_encryptionService.ComputeHmac(payloadBytes));
                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] ✓ HMAC computed for message integrity");
                }
                catch (Exception ex)
                {
                    TalriRia.Services.FileLogger.Instance.LogWarning("SupportApiService",
                        $"[{requestId}] Failed to compute HMAC: {ex.Message}");
                    // Continue without HMAC - graceful degradation
                }

                // ✅ Create HTTP request with JSON body
                using var request = new HttpRequestMessage(HttpMethod.Post, _apiUrl);

                request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                request.Headers.Add(RequestHelper.GetHeader(1), authToken);

                // Add HMAC header for message integrity verification
                if (!string.IsNullOrEmpty(hmacSignature))
                {
                    request.Headers.Add(HmacHeaderName, hmacSignature);
                }

                TalriRia.Services.FileLogger.Instance.LogSafe("SupportApiService",
                    $"[{requestId}] ✓ Support API request prepared (Auth + HMAC), URL: {_apiUrl}");

                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] Sending HTTP POST request...");

                // ✅ Send request
                HttpResponseMessage response;
                try
                {
                    response = await _httpClient.SendAsync(request, cancellationToken);

                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] HTTP response received: {(int)response.StatusCode} {response.StatusCode}");
                }
                catch (TaskCanceledException ex)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        TalriRia.Services.FileLogger.Instance.LogInfo("SupportApiService",
                            $"[{requestId}] Request cancelled by user");
                        return SendMessageResult.Failure(
                            SendMessageErrorType.Cancelled,
                            "Запрос отменен"
                        );
                    }

                    TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                        $"[{requestId}] Request timeout", ex);
                    return SendMessageResult.Failure(
                        SendMessageErrorType.Timeout,
                        "Превышено время ожидания ответа от сервера"
                    );
                }
                catch (HttpRequestException ex)
                {
                    TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                        $"[{requestId}] Network error", ex);
                    return SendMessageResult.Failure(
                        SendMessageErrorType.NetworkError,
                        "Ошибка сети. Проверьте подключение к интернету"
                    );
                }

                // ✅ Check HTTP status
                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync(cancellationToken);

                    TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                        $"[{requestId}] HTTP {(int)response.StatusCode} {response.StatusCode} error", null);
                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] Error response body: {errorBody}");

                    // Специальная обработка для известных кодов
                    var errorResult = response.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized => SendMessageResult.Failure(
                            SendMessageErrorType.ServerError,
                            "Ошибка авторизации (401). Обратитесь в поддержку"
                        ),
                        HttpStatusCode.Forbidden => SendMessageResult.Failure(
                            SendMessageErrorType.ServerError,
                            "Доступ запрещен (403). Обратитесь в поддержку"
                        ),
                        HttpStatusCode.TooManyRequests => SendMessageResult.Failure(
                            SendMessageErrorType.ServerError,
                            "Слишком много запросов (429). Попробуйте позже"
                        ),
                        HttpStatusCode.ServiceUnavailable => SendMessageResult.Failure(
                            SendMessageErrorType.ServerError,
                            "Сервер временно недоступен (503). Попробуйте позже"
                        ),
                        HttpStatusCode.InternalServerError => SendMessageResult.Failure(
                            SendMessageErrorType.ServerError,
                            "Внутренняя ошибка сервера (500). Попробуйте позже"
                        ),
                        _ => SendMessageResult.Failure(
                            SendMessageErrorType.ServerError,
                            $"Ошибка сервера ({(int)response.StatusCode}). Попробуйте позже"
                        )
                    };

                    return errorResult;
                }

                // ✅ Parse response
                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] Reading response body...");

                var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] Response body: {responseText[..Math.Min(200, responseText.Length)]}...");

                // ✅ Check for empty response
                if (string.IsNullOrWhiteSpace(responseText))
                {
                    TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                        $"[{requestId}] Empty response from server", null);

                    return SendMessageResult.Failure(
                        SendMessageErrorType.ParsingError,
                        "Сервер вернул пустой ответ"
                    );
                }

                // ✅ Parse JSON response
                SendMessageResponse? jsonResponse;
                try
                {
                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] Parsing JSON response...");

                    jsonResponse = JsonSerializer.Deserialize<SendMessageResponse>(responseText, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                        PropertyNameCaseInsensitive = true
                    });

                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] JSON parsed successfully");
                }
                catch (JsonException ex)
                {
                    TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                        $"[{requestId}] JSON parsing failed", ex);

                    return SendMessageResult.Failure(
                        SendMessageErrorType.ParsingError,
                        "Ошибка разбора ответа сервера"
                    );
                }

                // ✅ Validate response - check both "response" and "request" fields
                if (jsonResponse == null || string.IsNullOrWhiteSpace(jsonResponse.ActualResponse))
                {
                    TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                        $"[{requestId}] Invalid response structure (both 'response' and 'request' fields are empty)", null);

                    TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                        $"[{requestId}] Parsed data: Response={jsonResponse?.Response ?? "null"}, Request={jsonResponse?.Request ?? "null"}");

                    return SendMessageResult.Failure(
                        SendMessageErrorType.ParsingError,
                        "Некорректный формат ответа сервера"
                    );
                }

                TalriRia.Services.FileLogger.Instance.LogInfo("SupportApiService",
                    $"[{requestId}] Message sent successfully, response: {jsonResponse.ActualResponse[..Math.Min(50, jsonResponse.ActualResponse.Length)]}...");

                TalriRia.Services.FileLogger.Instance.LogDebug("SupportApiService",
                    $"[{requestId}] Full response: {jsonResponse.ActualResponse}");

                return SendMessageResult.Success(jsonResponse.ActualResponse);
            }
            catch (Exception ex)
            {
                TalriRia.Services.FileLogger.Instance.LogError("SupportApiService",
                    $"[{requestId}] Unexpected error", ex);

                return SendMessageResult.Failure(
                    SendMessageErrorType.UnknownError,
                    $"Неизвестная ошибка: {ex.Message}"
                );
            }
        }

        /// <summary>
        /// Dispose HttpClient resources
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }

    /// <summary>
    /// Result of SendMessageAsync operation with detailed error information
    /// </summary>
    public class SendMessageResult
    {
        public bool IsSuccess { get; init; }
        public SendMessageErrorType ErrorType { get; init; }
        public string? ErrorMessage { get; init; }
        public string? ResponseText { get; init; }

        private SendMessageResult() { } // Private ctor - use factory methods

        public static SendMessageResult Success(string responseText) => new()
        {
            IsSuccess = true,
            ErrorType = SendMessageErrorType.None,
            ResponseText = responseText
        };

        public static SendMessageResult Failure(SendMessageErrorType errorType, string errorMessage) => new()
        {
            IsSuccess = false,
            ErrorType = errorType,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// JSON request body for sending support message
    /// </summary>
    internal class SendMessageRequest
    {
        [JsonPropertyName("vendor_id")]
        public string VendorId { get; set; } = string.Empty;

        [JsonPropertyName("message_text")]
        public string MessageText { get; set; } = string.Empty;
    }

    /// <summary>
    /// JSON response body from send_message endpoint
    /// </summary>
    internal class SendMessageResponse
    {
        /// <summary>
        /// Actual response from support team (preferred field)
        /// </summary>
        [JsonPropertyName("response")]
        public string? Response { get; set; }

        /// <summary>
        /// Fallback field - sometimes server returns response in "request" field
        /// </summary>
        [JsonPropertyName("request")]
        public string? Request { get; set; }

        /// <summary>
        /// Get actual response - checks both "response" and "request" fields for compatibility
        /// </summary>
        [JsonIgnore]
        public string? ActualResponse => !string.IsNullOrWhiteSpace(Response) ? Response : Request;
    }
}
