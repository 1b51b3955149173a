namespace TalriRia.Services;

/// <summary>
/// Precedence rule for the home-card Switch button block.
/// Precedence: serverChanging > vpnActive > gettingKey > hasKey > (just loaded) > no internet > loading > apiError > loading.
/// </summary>
public static class SwitchBlockRule
{
    /// <summary>
    /// Order matters. A connected proxy or an existing key hides the block even when offline or on
    /// an API error. Being offline is checked before loading and error, so "no internet" wins over
    /// both.
    /// </summary>
    public static SwitchBlock Compute(
        bool changingServer,
        bool vpnActive,
        bool gettingKey,
        bool hasKey,
        bool mainLoaded,
        bool mainLoading,
        bool mainError,
        bool online)
    {
        if (changingServer) return SwitchBlock.ServerChange;
        if (vpnActive) return SwitchBlock.None;
        if (gettingKey) return SwitchBlock.GettingKey;
        if (hasKey) return SwitchBlock.None;
        // Fresh data hides the block only once loading has finished; a reload of loaded data falls
        // through to the checks below.
        if (mainLoaded && !mainLoading) return SwitchBlock.None;
        if (!online) return SwitchBlock.NoInternet;
        if (mainLoading) return SwitchBlock.Loading;
        if (mainError) return SwitchBlock.ApiError;
        return SwitchBlock.Loading; // mid-transition: gettingKey not yet set, still loading
    }

    /// <summary>Status text shown below the switch button for a missing-key block; null = no status line. Caller passes the interpolated clock-error title for ApiError.</summary>
    public static string? Status(SwitchBlock block, bool clockWrong, string clockTitle) => block switch
    {
        SwitchBlock.NoInternet => "Нет интернета",
        SwitchBlock.ApiError => clockWrong ? clockTitle : "Нет связи с сервером",
        SwitchBlock.Loading => "Загружаем данные…",
        SwitchBlock.GettingKey => "Получаем ключ…",
        SwitchBlock.ServerChange => "Не подключено",
        _ => null,
    };

    /// <summary>Blocks shown in the warn color.</summary>
    public static bool IsWarn(SwitchBlock block) => block is SwitchBlock.NoInternet or SwitchBlock.ApiError;

    /// <summary>Both loading states show a spinner.</summary>
    public static bool ShowsSpinner(SwitchBlock block) => block is SwitchBlock.Loading or SwitchBlock.GettingKey;
}
