/*
 * Carries the outcome of one API call as one of three kinds, built only through the static
 * factories: success with data, an HTTP error with an optional message and retry delay, or a
 * network failure.
 */
namespace TalriRia.Services.Email;

/// <summary>
/// Результат вызова API: успех с данными, HTTP-ошибка или отказ сети.
/// </summary>
public sealed class EmailApiResult<T> where T : class
{
    public EmailApiResultKind Kind { get; }
    public T? Data { get; }
    public int HttpCode { get; }
    public string? Message { get; }
    public int? RetryAfterSec { get; }

    private EmailApiResult(EmailApiResultKind kind, T? data, int httpCode,
        string? message, int? retryAfterSec)
    {
        Kind = kind;
        Data = data;
        HttpCode = httpCode;
        Message = message;
        RetryAfterSec = retryAfterSec;
    }

    /// <summary>
    /// HttpCode is fixed at 200 here, and this is the only kind whose Data is set.
    /// </summary>
    public static EmailApiResult<T> Success(T data) =>
        new(EmailApiResultKind.Success, data, 200, null, null);

    public static EmailApiResult<T> HttpError(int httpCode, string? message = null,
        int? retryAfterSec = null) =>
        new(EmailApiResultKind.HttpError, null, httpCode, message, retryAfterSec);

    /// <summary>
    /// Network failures carry HttpCode 0 and no data, message or retry delay.
    /// </summary>
    public static EmailApiResult<T> Network() =>
        new(EmailApiResultKind.Network, null, 0, null, null);
}
