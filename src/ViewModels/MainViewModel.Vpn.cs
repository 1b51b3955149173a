using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;

namespace TalriRia.ViewModels;

/// <summary>The VPN service around the connection: its state when it does not answer, the health
/// check's verdict and texts, the DPI-bypass profile from /main, and the traffic monitor.</summary>
public partial class MainViewModel
{
    // ---- Service state ----

    /// <summary>The service did not answer: a stopped one is started, a missing one installed (true when that
    /// worked); otherwise the error dialog says what ServiceManager knows of it.</summary>
    private async Task<bool> ShowServiceDownAsync()
    {
        var state = await Task.Run(() => ServiceManager.CheckServiceStatus(_vpn.PipeName));
        FileLogger.Instance.LogWarning("MainViewModel", "VPN service down: " + state.Status);
        if (!state.IsRunning && (state.Exists ? await ServiceManager.StartService() : await ServiceManager.InstallService()).success) return true;
        ShowError("Не удалось подключиться", state switch
        {
            { IsRunning: true } => "Служба VPN не отвечает. Попробуйте ещё раз через минуту.",
            { Exists: true } => "Служба VPN остановлена. Перезапустите компьютер или переустановите приложение.",
            _ => "Служба VPN не установлена. Переустановите приложение.",
        });
        return false;
    }

    // ---- Health check: status text and problem dialog ----

    private string _problemStatus = "";

    private SmartStatusConfig? SmartStatus => MainData?.Main?.SmartStatus ?? MainData?.SmartStatus;

    /// <summary>The status pill's text while connected; /main's smart_status texts override the defaults.</summary>
    private string HealthStatusText => Health switch
    {
        VpnHealth.Checking => SmartStatus?.Texts?.StatusChecking ?? "Проверяем…",
        VpnHealth.Problem => _problemStatus,
        _ => SmartStatus?.Texts?.StatusProtected ?? "Защищено",
    };

    private void ShowHealthProblem(HealthProblem problem)
    {
        if (problem == HealthProblem.None)
        {
            Health = VpnHealth.Protected;
            return;
        }
        var s = SmartStatus;
        var t = s?.Texts;
        // The primary button takes the dialog's step (check again, renew, change the server); the secondary closes.
        var (title, message, status, show, primary, secondary, step) = problem switch
        {
            HealthProblem.NoInternet => (t?.DlgNoInternetTitle ?? "Нет интернета",
                t?.DlgNoInternetMessage ?? "Сайты не открываются ни напрямую, ни через VPN. Проверьте подключение к сети.",
                t?.StatusProblemNoInternet ?? "Нет интернета", s?.ShowDialogNoInternet != false,
                t?.DlgNoInternetPrimary ?? "Проверить снова", t?.DlgNoInternetSecondary, ShowHealthDiagnosisCommand),
            HealthProblem.SubExpired => (t?.DlgSubExpiredTitle ?? "Подписка закончилась",
                t?.DlgSubExpiredMessage ?? "Продлите подписку, чтобы VPN снова заработал.",
                t?.StatusProblemSubExpired ?? "Подписка закончилась", s?.ShowDialogSubExpired != false,
                t?.DlgSubExpiredPrimary ?? "Продлить", t?.DlgSubExpiredSecondary, OpenSubscriptionPageCommand),
            HealthProblem.Whitelist => (t?.DlgWhitelistTitle ?? "Сеть ограничена",
                t?.DlgWhitelistMessage ?? "Похоже, сеть пропускает только разрешённые сайты. Смените сервер или подключитесь к другой сети.",
                t?.StatusProblemWhitelist ?? "Сеть ограничена", s?.ShowDialogWhitelist != false,
                t?.DlgWhitelistPrimary ?? "Сменить сервер", t?.DlgWhitelistSecondary, ChangeServerCommand),
            _ => (t?.DlgOurSideTitle ?? "Проблема на нашей стороне",
                t?.DlgOurSideMessage ?? "Сервер VPN сейчас не отвечает. Смените сервер или попробуйте позже.",
                t?.StatusProblemOurSide ?? "Проблема с сервером", s?.ShowDialogOurSide != false,
                t?.DlgOurSidePrimary ?? "Сменить сервер", t?.DlgOurSideSecondary, ChangeServerCommand),
        };
        _problemStatus = status;
        Health = VpnHealth.Problem;
        FileLogger.Instance.LogWarning("MainViewModel", "health check: " + problem);
        SupportLogService.Instance.Log(SupportLogService.Event.VpnDiagnosis, problem.ToString());
        ErrorReporter.Diag("vpn_health_failed", problem.ToString());
        if (show) ShowError(title, message, primary, secondary ?? "Закрыть", step);
    }

    // ---- DPI-bypass / firewall profile ----

    /// <summary>The bundle the service last took, so an unchanged /main is not sent again.</summary>
    private string? _desyncDelivered;

    /// <summary>Hands /main's profile to the service; a failed delivery is retried on the next
    /// /main, and each connect sends it again.</summary>
    private async Task DeliverDesyncProfileAsync(Services.VpnApi.MainResponse main)
    {
        var bundle = DesyncBundle.Of(main);
        if (bundle == _desyncDelivered) return;
        var result = await _vpn.SetDesyncProfileAsync(bundle);
        FileLogger.Instance.LogInfo("MainViewModel",
            $"desync profile: {result.Kind} rev={result.Revision} enabled={result.Enabled} active={result.Active}");
        _desyncDelivered = result.Kind is DesyncDeliveryKind.Accepted or DesyncDeliveryKind.NoProfile ? bundle : null;
    }

    // ---- Traffic monitor ----

    /// <summary>Opens the debug traffic monitor window (MainWindow listens).</summary>
    public void RequestTrafficMonitor() => DebugTrafficMonitorRequested?.Invoke();
}
