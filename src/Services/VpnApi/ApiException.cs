using System;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Исключение для ошибок API клиента
    /// </summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// HTTP статус код ошибки
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Заголовок ошибки (если есть)
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Сообщение API (человекочитаемое сообщение от сервера)
        /// </summary>
        public string ApiMessage { get; set; }

        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public ApiException() : base()
        {
        }

        /// <summary>
        /// Конструктор с сообщением
        /// </summary>
        public ApiException(string message) : base(message)
        {
        }

        /// <summary>
        /// Конструктор с сообщением и вложенным исключением
        /// </summary>
        public ApiException(string message, Exception innerException) 
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Проверить, является ли ошибка сетевой (проблемы с подключением)
        /// </summary>
        public bool IsNetworkError()
        {
            return InnerException is System.Net.Http.HttpRequestException ||
                   InnerException is System.Threading.Tasks.TaskCanceledException;
        }

        /// <summary>
        /// Проверить, является ли ошибка ошибкой авторизации
        /// </summary>
        public bool IsAuthenticationError()
        {
            return StatusCode == 401 || StatusCode == 403;
        }

        /// <summary>
        /// Проверить, является ли ошибка ошибкой rate limit
        /// </summary>
        public bool IsRateLimitError()
        {
            return StatusCode == 429;
        }

        /// <summary>
        /// Проверить, является ли ошибка ошибкой сервера (5xx)
        /// </summary>
        public bool IsServerError()
        {
            return StatusCode >= 500 && StatusCode < 600;
        }

        /// <summary>
        /// Получить пользовательское сообщение об ошибке
        /// </summary>
        public string GetUserMessage()
        {
            if (IsNetworkError())
                return "Проверьте подключение к интернету";
            
            if (IsAuthenticationError())
                return "Ошибка авторизации. Обратитесь в поддержку";
            
            if (IsRateLimitError())
                return "Слишком много запросов. Пожалуйста, подождите";
            
            if (IsServerError())
                return "Сервер временно недоступен. Попробуйте позже";
            
            // Если есть сообщение от API, используем его
            if (!string.IsNullOrEmpty(ApiMessage))
                return ApiMessage;
            
            // Если есть заголовок, используем его
            if (!string.IsNullOrEmpty(Title))
                return Title;
            
            return "Произошла ошибка при выполнении запроса";
        }

        /// <summary>
        /// Детальное сообщение об ошибке для логов/диагностики.
        /// </summary>
        public string GetDetailedMessage()
        {
            string result = $"ApiException: StatusCode={StatusCode}";
            if (!string.IsNullOrEmpty(Title)) result += $", Title=\"{Title}\"";
            if (!string.IsNullOrEmpty(ApiMessage)) result += $", ApiMessage=\"{ApiMessage}\"";
            if (!string.IsNullOrEmpty(Message)) result += $", Message=\"{Message}\"";
            if (InnerException != null)
                result += $", InnerException={InnerException.GetType().Name}: {InnerException.Message}";
            return result;
        }
    }
}
