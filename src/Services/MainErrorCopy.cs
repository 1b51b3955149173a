namespace TalriRia.Services;

/// <summary>User-facing copy and pure decisions for telling a wrong device
/// clock apart from a missing internet connection.</summary>
public static class MainErrorCopy
{
    public const string ClockTitle = "Неверные дата и время";
    public const string OpenDateSettings = "Открыть «Дата и время»";
    public const string CardTitle = "Не удалось загрузить данные";
    public const string Retry = "Повторить";

    public const string NoKeyClockDialogMessage =
        "На компьютере неверные дата и время, и из‑за этого сервер не принимает " +
        "запросы. Откройте «Дата и время», включите автоматическое время и " +
        "нажмите «Повторить».";

    // Shown while the VPN is on: the copy says the VPN stays on and the status
    // updates by itself once the clock is right.
    public const string ConnectedClockDialogMessage =
        "На компьютере неверные дата и время, поэтому VPN не может подключиться. " +
        "Включите автоматическое время в настройках «Дата и время». VPN остаётся " +
        "включённым — как только время станет верным, статус обновится сам.";

    /// <summary>True when the internet is reachable but the device clock is wrong.</summary>
    public static bool ClockWrongOnline(bool online, bool deviceClockWrong) => online && deviceClockWrong;

    /// <summary>Blame the clock only when it is actually wrong AND the verdict
    /// does not itself say «нет интернета».</summary>
    public static bool ClockBlamed(bool verdictIsNoInternet, bool deviceClockWrong) =>
        !verdictIsNoInternet && deviceClockWrong;

    /// <summary>Error card body: internet first, then clock, then server.</summary>
    public static string CardMessage(bool online, bool deviceClockWrong)
    {
        if (!online)
            return "Нет доступа к интернету. Проверьте Wi‑Fi или сеть и нажмите «Повторить».";
        if (deviceClockWrong)
            return "На компьютере неверные дата и время, поэтому сервер не принимает запросы. " +
                   "Включите автоматическое время в настройках «Дата и время» и нажмите «Повторить».";
        return "Сервер не отвечает. Попробуйте другую сеть или повторите чуть позже. Если не помогает, напишите в поддержку.";
    }

    /// <summary>Toast wording for a failed Refresh: internet first, then clock.</summary>
    public static string RetryFailedToast(bool online, bool deviceClockWrong)
    {
        if (!online) return "Интернета всё ещё нет";
        if (deviceClockWrong) return "Дата и время всё ещё неверные";
        return "Сервер не ответил — попробуйте ещё раз";
    }
}
