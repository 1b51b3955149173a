using System.Net;
using System.Net.Http;

namespace TalriRia.Services.Email
{
    /// <summary>
    /// Разбор HTTP-ответов шлюза почты: 2xx — успех; 429 — тормоз с сообщением и временем
    /// ожидания; другая ошибка с отказом в теле читается как обычный ответ.
    /// </summary>
    public static class EmailHttp
    {
        /// <summary>Разбор ответа по статусу и телу — общий привязке и восстановлению.</summary>
        public static EmailApiResult<T> Interpret<T>(int httpStatus, string? body, int? retryAfterHeaderSec)
            where T : class, new()
        {
            // Parsed before the status check, so a 2xx with an unreadable body still succeeds with
            // an empty T.
            var parsed = EmailJson.TryParse<T>(body);
            if (httpStatus is >= 200 and < 300)
                return EmailApiResult<T>.Success(parsed ?? new T());

            // The body is also read as a start response to get refusal fields, whatever T is.
            var rejected = EmailJson.TryParse<EmailStartResponse>(body);
            if (httpStatus == (int)HttpStatusCode.TooManyRequests)
            {
                // Текст — из Message, иначе из Title; ожидание — из тела, иначе из заголовка.
                var message = string.IsNullOrWhiteSpace(rejected?.Message) ? rejected?.Title : rejected.Message;
                // Priority is body RetryAfterSec, then body WaitSec, then the header. A body value
                // of 0 with a 20 second header gives 20.
                var waitSec = Positive(rejected?.RetryAfterSec)
                              ?? Positive(rejected?.WaitSec) ?? Positive(retryAfterHeaderSec);
                return EmailApiResult<T>.HttpError(httpStatus, message, waitSec);
            }

            // A non-2xx whose body carries a refusal field and parses as T is returned as success,
            // so the screen shows the server's own refusal.
            if (rejected is not null
                && (rejected.Status.HasValue || !string.IsNullOrWhiteSpace(rejected.TypeError)
                                             || !string.IsNullOrWhiteSpace(rejected.Title)
                                             || !string.IsNullOrWhiteSpace(rejected.Message))
                && parsed is not null)
                return EmailApiResult<T>.Success(parsed);

            // Otherwise an HTTP error with the body message and no wait.
            return EmailApiResult<T>.HttpError(httpStatus, rejected?.Message);
        }

        // Только положительные значения; ноль и отрицательные — как отсутствие.
        private static int? Positive(int? value) => value is > 0 ? value : null;
    }
}
