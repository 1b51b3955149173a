using System.Diagnostics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriRia.Controls;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>First-run onboarding, the server-page window and the web modal.</summary>
public partial class MainViewModel
{
    // ---- Onboarding ----

    /// <summary>True until onboarding was shown once on this device.</summary>
    public bool IsOnboardingPending => _settings.GetOnboardingShownAt() == 0;

    public void FinishOnboarding(int page, bool userSkipped)
    {
        _settings.MarkOnboardingShown();
        OnOnboardingEvent(userSkipped ? "onboarding_skipped" : "onboarding_finished", $"page={page}");
        OnPropertyChanged(nameof(IsOnboardingPending));
    }

    public void OnOnboardingPage(int page) => SupportLogService.Instance.Log("onboarding_page", $"page={page}");

    public void OnOnboardingEvent(string name, string? details = null) => SupportLogService.Instance.Log(name, details);

    // ---- Server-page window ----

    [ObservableProperty] private bool _isPageWindowVisible;
    [ObservableProperty] private bool _isPageWindowFullscreen;
    [ObservableProperty] private bool _isPageWindowHalf;
    [ObservableProperty] private IBrush? _pageWindowBrush;

    public PageWebHooks PageWebHooks { get; } = new();

    /// <summary>Raised when the window must create, recreate or drop the page's web view.</summary>
    public event Action? PageWindowWebRequested;

    private bool _pageWebRecreate;
    private WebViewControl? _pageWeb;

    public bool ConsumePageWebRecreate()
    {
        var recreate = _pageWebRecreate;
        _pageWebRecreate = false;
        return recreate;
    }

    /// <summary>The window made the page's web view: it reports to the page's controller and loads the page.</summary>
    public void AttachPageWeb(WebViewControl web)
    {
        _pageWeb = web;
        web.ContentReady += (_, _) => OnPageContentReady(web);
        web.LoadingFailed += (_, _) => OnPageLoadFailed(web);
        if (_pageUrl.Length > 0) web.Url = _pageUrl;
    }

    /// <summary>Escape goes to the page first (its history), then closes the window.</summary>
    public bool OnPageWindowEscape()
    {
        if (!IsPageWindowVisible) return false;
        if (_page != null) _page.Back(fromHeader: false);
        else ClosePageWindow();
        return true;
    }

    public void OnPageWindowAppResumed() => _page?.OnAppResumed();

    // ---- Web modal ----

    [ObservableProperty] private bool _isWebModalVisible;
    [ObservableProperty] private string? _webModalUrl;

    /// <summary>The modal's web view failed: the page opens in the system browser instead.</summary>
    public void WebModalFallbackToBrowser()
    {
        var url = WebModalUrl;
        IsWebModalVisible = false;
        if (!string.IsNullOrEmpty(url)) OpenInBrowser(url);
    }

    internal static bool OpenInBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
        catch (Exception ex) { FileLogger.Instance.LogWarning("MainViewModel", $"browser open failed: {ex.Message}"); return false; }
    }
}
