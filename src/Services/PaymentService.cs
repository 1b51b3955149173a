/*
 * Asks the server for a payment link for a chosen plan and turns every result it handles into a
 * PaymentResponse, so callers get no exceptions from those paths. CreatePaymentAsync checks both
 * inputs, calls VpnApiClient.ActivateModeAsync, and passes the reply to ProcessApiResponse.
 * ProcessApiResponse maps the server's result code to one of three outcomes: success shown in a
 * WebView, success opened in an external browser, or a typed error. Failures are caught in order:
 * cancellation by the caller, any other cancellation (treated as a timeout), ApiException, then
 * anything else. ApiException goes through MapApiException, which classifies it with
 * DetermineErrorType and swaps in fixed user-facing text through ImproveErrorMessage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalriRia.Models;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services;

/// <summary>
/// Сервис для работы с платежами.
/// Отвечает ТОЛЬКО за запрос ссылки через сервер.
/// </summary>
public class PaymentService
{
    /// <summary>
    /// Performs the activation request; the constructor makes sure it is never null.
    /// </summary>
    private readonly VpnApiClient _apiClient;
    private readonly FileLogger _logger;

    /// <summary>
    /// Both dependencies are required: a null argument throws ArgumentNullException here, so no
    /// other method has to check these fields.
    /// </summary>
    public PaymentService(VpnApiClient apiClient, FileLogger logger)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Создать платёжную ссылку
    /// </summary>
    /// <param name="activationUrl">URL от сервера получения конфига</param>
    /// <param name="planType">Тип тарифа: "monthly" или "yearly"</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Результат с URL для оплаты или ошибкой</returns>
    public async Task<PaymentResponse> CreatePaymentAsync(
        string activationUrl,
        string planType,
        CancellationToken ct = default)
    {
        // Logged before validation, so rejected requests also leave a trace with the requested
        // plan.
        _logger.LogInfo("PaymentService", $"Creating payment for plan: {planType}");

        // Validation, the API call and response mapping all run inside the try, so an exception
        // raised while reading the reply is also turned into a PaymentResponse.Error.
        try
        {
            // Валидация
            if (string.IsNullOrEmpty(activationUrl))
            {
                _logger.LogError("PaymentService", "Activation URL is empty");
                // Status code 0 marks an error produced locally, before any server reply existed;
                // empty input is classed as BadRequest.
                return PaymentResponse.Error(
                    "Ошибка конфигурации",
                    "Не указан URL для активации тарифа",
                    0,
                    PaymentErrorType.BadRequest);
            }

            // The plan string is passed through unchecked beyond emptiness; the server decides
            // whether the value is a known plan.
            if (string.IsNullOrEmpty(planType))
            {
                _logger.LogError("PaymentService", "Plan type is empty");
                return PaymentResponse.Error(
                    "Ошибка",
                    "Не выбран тарифный план",
                    0,
                    PaymentErrorType.BadRequest);
            }

            // Запрос к серверу
            var apiResponse = await _apiClient.ActivateModeAsync(activationUrl, planType, ct);

            // Обработка ответа
            return ProcessApiResponse(apiResponse);
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when the caller's own token was signalled. The exception filter puts
            // this clause ahead of the unfiltered one below, so a user cancel is not reported as a
            // timeout.
            _logger.LogWarning("PaymentService", "Payment creation cancelled by user");
            return PaymentResponse.Error(
                "Отменено",
                "Операция отменена пользователем",
                0,
                PaymentErrorType.Unknown);
        }
        catch (TaskCanceledException)
        {
            // A cancellation while the caller's token is still unsignalled is reported as a
            // timeout with local code 0.
            _logger.LogError("PaymentService", "Payment creation timeout");
            return PaymentResponse.Error(
                "Превышено время ожидания",
                "Сервер не ответил вовремя. Попробуйте позже.",
                0,
                PaymentErrorType.Timeout);
        }
        catch (ApiException ex)
        {
            // ApiException carries the server's title, message and status code, which
            // MapApiException turns into a typed error.
            _logger.LogError("PaymentService", "API exception during payment creation", ex);
            return MapApiException(ex);
        }
        catch (Exception ex)
        {
            // Any other exception gets generic text; the exception details go only to the log.
            _logger.LogError("PaymentService", "Unexpected error during payment creation", ex);
            return PaymentResponse.Error(
                "Неожиданная ошибка",
                "Произошла ошибка при создании платежа. Попробуйте позже.",
                0,
                PaymentErrorType.Unknown);
        }
    }

    /// <summary>
    /// Maps the server's result code, which is also passed on as the response code in every branch.
    /// 200 means success shown in a WebView; 300 means success opened in an external browser; 500
    /// means a server error using the server's own text; 505 means a fixed support message. Any
    /// other code, for example 404, becomes an Unknown error that carries 404.
    /// </summary>
    private PaymentResponse ProcessApiResponse(ActivateModeResponse? apiResponse)
    {
        _logger.LogInfo("PaymentService", $"Processing API response: result={apiResponse.Result}");

        // Обработка по кодам результата
        switch (apiResponse.Result)
        {
            case 200: // Успех - открываем в WebView
                // A success code without a link is downgraded to ServerError but still carries
                // 200, so the caller can see the server claimed success.
                if (string.IsNullOrEmpty(apiResponse.Link))
                {
                    _logger.LogError("PaymentService", "API returned success but no payment URL");
                    return PaymentResponse.Error(
                        "Ошибка сервера",
                        "Сервер не вернул URL для оплаты",
                        200,
                        PaymentErrorType.ServerError);
                }

                _logger.LogInfo("PaymentService", $"Payment created successfully (WebView): {apiResponse.Link}");
                return PaymentResponse.Success(apiResponse.Link, 200);

            case 300: // Успех - открываем во внешнем браузере
                // The same link check for the external-browser success path; the error keeps code
                // 300.
                if (string.IsNullOrEmpty(apiResponse.Link))
                {
                    _logger.LogError("PaymentService", "API returned 300 but no payment URL");
                    return PaymentResponse.Error(
                        "Ошибка сервера",
                        "Сервер не вернул URL для оплаты",
                        300,
                        PaymentErrorType.ServerError);
                }

                _logger.LogInfo("PaymentService", $"Payment created successfully (External browser): {apiResponse.Link}");
                return PaymentResponse.SuccessExternalBrowser(apiResponse.Link, 300);

            case 500: // Ошибка сервера
                // Only this branch shows the server's Title and Message; each one that is null
                // falls back to its own default text.
                _logger.LogError("PaymentService", $"Server error 500: {apiResponse.GetErrorMessage()}");
                return PaymentResponse.Error(
                    apiResponse.Title ?? "Ошибка сервера",
                    apiResponse.Message ?? "Попробуйте позже или обратитесь в поддержку",
                    500,
                    PaymentErrorType.ServerError);

            case 505: // Спец. обработка на сервере
                // 505 ignores any server text and gets its own error type, ServerSpecificError,
                // separate from ServerError.
                _logger.LogError("PaymentService", "Server error 505");
                return PaymentResponse.Error(
                    "Ошибка сервера",
                    "Обратитесь в поддержку (код: 505)",
                    505,
                    PaymentErrorType.ServerSpecificError);

            default:
                // The raw code is kept both in the message text and as the status code, so
                // unexpected values can be recognised.
                _logger.LogError("PaymentService", $"Unknown result code: {apiResponse.Result}");
                return PaymentResponse.Error(
                    "Неизвестная ошибка",
                    $"Сервер вернул неожиданный код: {apiResponse.Result}",
                    apiResponse.Result,
                    PaymentErrorType.Unknown);
        }
    }

    /// <summary>
    /// Маппинг ApiException в PaymentResponse с типизацией ошибок
    /// </summary>
    private PaymentResponse MapApiException(ApiException ex)
    {
        // A null Title falls back to a generic heading, and a null ApiMessage falls back to the
        // exception's Message. ImproveErrorMessage overwrites both for every classified type, so
        // these values survive only for BadRequest and Unknown.
        var errorType = DetermineErrorType(ex);
        var title = ex.Title ?? "Ошибка";
        var message = ex.ApiMessage ?? ex.Message;

        // Улучшаем сообщения в зависимости от типа
        (title, message) = ImproveErrorMessage(errorType, title, message);

        _logger.LogError("PaymentService", $"Mapped error: type={errorType}, title={title}");

        // Unlike the local errors, this carries the exception's StatusCode unchanged.
        return PaymentResponse.Error(title, message, ex.StatusCode, errorType);
    }

    /// <summary>
    /// Определить тип ошибки на основе сообщения и кода
    /// </summary>
    private PaymentErrorType DetermineErrorType(ApiException ex)
    {
        // Joins both texts in lower case so the keyword checks ignore case; a null ApiMessage adds
        // nothing. Keywords win over the status code and are checked in order: network, then
        // timeout, then rate limit. For example, status 500 with the message "Connection reset"
        // becomes NetworkError rather than ServerError. When no keyword matches, the status code
        // decides: 400, 401/403, 429, 500/502/503 and 505 map to their types, and anything else
        // maps to Unknown.
        var exMessage = (ex.Message + " " + ex.ApiMessage).ToLowerInvariant();

        // Сетевые ошибки
        if (exMessage.Contains("network") || exMessage.Contains("connection") || 
            exMessage.Contains("соединение"))
        {
            return PaymentErrorType.NetworkError;
        }

        // Таймаут
        if (exMessage.Contains("timeout") || exMessage.Contains("превышено время"))
        {
            return PaymentErrorType.Timeout;
        }

        // Rate limit
        if (exMessage.Contains("rate limit") || exMessage.Contains("слишком много"))
        {
            return PaymentErrorType.RateLimit;
        }

        // По коду ошибки
        return ex.StatusCode switch
        {
            400 => PaymentErrorType.BadRequest,
            401 or 403 => PaymentErrorType.Unauthorized,
            429 => PaymentErrorType.RateLimit,
            500 or 502 or 503 => PaymentErrorType.ServerError,
            505 => PaymentErrorType.ServerSpecificError,
            _ => PaymentErrorType.Unknown
        };
    }

    /// <summary>
    /// Улучшить сообщения ошибок в зависимости от типа
    /// </summary>
    private (string title, string message) ImproveErrorMessage(
        PaymentErrorType errorType, 
        string currentTitle,
        string currentMessage)
    {
        // Each classified type gets a fixed title and message pair. BadRequest and Unknown fall to
        // the discard arm and keep the texts passed in.
        return errorType switch
        {
            PaymentErrorType.NetworkError => (
                "Ошибка соединения",
                "Проверьте подключение к интернету и попробуйте снова"
            ),
            PaymentErrorType.Timeout => (
                "Превышено время ожидания",
                "Сервер не ответил вовремя. Попробуйте через несколько минут"
            ),
            PaymentErrorType.RateLimit => (
                "Слишком много запросов",
                "Пожалуйста, подождите немного перед следующей попыткой"
            ),
            PaymentErrorType.Unauthorized => (
                "Ошибка авторизации",
                "Перезапустите приложение и попробуйте снова"
            ),
            PaymentErrorType.ServerError => (
                "Ошибка сервера",
                "Сервер временно недоступен. Попробуйте позже"
            ),
            PaymentErrorType.ServerSpecificError => (
                "Ошибка обработки",
                "Обратитесь в службу поддержки"
            ),
            _ => (currentTitle, currentMessage)
        };
    }
}
