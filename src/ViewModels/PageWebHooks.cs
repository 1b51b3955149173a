namespace TalriRia.ViewModels;

/// <summary>What the page window's web view reports back to the view model.</summary>
public sealed class PageWebHooks
{
    public event Action? Failed;

    public void WebViewFailed() => Failed?.Invoke();
}
