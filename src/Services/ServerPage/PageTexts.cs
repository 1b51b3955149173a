/*
 * Holds the user-facing texts for the loading, slow, resumed and error states, and maps each
 * PageErrorKind to an error title and body.
 */
namespace TalriRia.Services.ServerPage;

public static class PageTexts
{
    public const string Loading = "Загружаем…";
    public const string Slow = "Медленное соединение. Ещё немного…";
    public const string Resumed = "Сеть появилась, загружаем…";
    public const string Retry = "Повторить";
    public const string Close = "Закрыть";
    public const string OpenNative = "Открыть без страницы";
    public const string VpnHint = "Если не помогает — выключите VPN и повторите.";

    /// <summary>
    /// Builds the displayed error code, e.g. 1001 gives "Код: WEB-1001".
    /// </summary>
    public static string Code(int code) => "Код: WEB-" + code;

    /// <summary>
    /// Kinds without their own case, such as Failure or NoAddress, fall back to the generic title,
    /// and Text below uses the same fallback.
    /// </summary>
    public static string Title(PageErrorKind kind) => kind switch
    {
        PageErrorKind.Offline => "Нет интернета",
        PageErrorKind.Timeout => "Страница не открылась",
        PageErrorKind.Server => "Сервис временно недоступен",
        _ => "Страница сейчас недоступна",
    };

    public static string Text(PageErrorKind kind) => kind switch
    {
        PageErrorKind.Offline => "Проверьте Wi-Fi или кабель.",
        PageErrorKind.Timeout => "Соединение слишком медленное или прервалось. Попробуйте ещё раз.",
        PageErrorKind.Server => "Попробуйте через минуту.",
        _ => "Попробуйте позже.",
    };
}
