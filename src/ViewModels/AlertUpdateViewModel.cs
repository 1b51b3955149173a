using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services.Update;

namespace TalriRia.ViewModels;

/// <summary>
/// The update offer on screen (AlertUpdatePage, and the soft update dialog binds the same members):
/// its texts, Update and the website link, and MsiUpdater's progress and errors. Update hands a
/// native offer's MSI to MsiUpdater and opens a store offer's page in the browser.
/// </summary>
public sealed partial class AlertUpdateViewModel : ViewModelBase
{
    /// <summary>The running program's version: MsiUpdater refuses a file that is not newer.</summary>
    public static Version CurrentVersion => typeof(AlertUpdateViewModel).Assembly.GetName().Version ?? new Version(0, 0);

    public AppUpdate? Offer { get; private set; }

    [ObservableProperty] private string _title = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubtitleVisible))]
    private string _subtitle = "";
    public bool IsSubtitleVisible => Subtitle.Length > 0;
    [ObservableProperty] private string _updateButtonText = "";
    [ObservableProperty] private string _laterButtonText = "";
    [ObservableProperty] private string _footerText = "";
    /// <summary>A soft offer that is not pinned can be put off («Позже»).</summary>
    [ObservableProperty] private bool _canDismiss;
    /// <summary>A native offer with a distribution page also offers the download through the site.</summary>
    [ObservableProperty] private bool _canOpenWebsite;

    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isProgressIndeterminate = true;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _hasError;

    public void Show(AppUpdate? offer)
    {
        MsiUpdater.Reset();
        Offer = offer;
        Title = offer is { Title.Length: > 0 } ? offer.Title : "Доступно обновление";
        Subtitle = ManualUpdateCheck.Message(offer?.Message, offer?.VersionName) ?? "";
        UpdateButtonText = offer is { MainButton.Length: > 0 } ? offer.MainButton : "Обновить";
        LaterButtonText = offer is { LaterButton.Length: > 0 } ? offer.LaterButton : UpdateCheckTexts.Later;
        FooterText = offer?.TextAfterButton ?? "";
        CanDismiss = offer?.Dismissible == true;
        CanOpenWebsite = offer is { IsNative: true, FallbackUrl.Length: > 0 };
    }

    [RelayCommand]
    private void Update()
    {
        if (Offer is not { } offer) return;
        if (!offer.IsNative) { MainViewModel.OpenInBrowser(offer.Url); return; }
        MsiUpdater.Reset();
        MsiUpdater.Start(offer.Url, CurrentVersion, offer.VersionName, offer.Size, offer.Sha256);
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        if (Offer is { FallbackUrl.Length: > 0 } offer) MainViewModel.OpenInBrowser(offer.FallbackUrl);
    }

    /// <summary>MsiUpdater's state as the progress bar, its caption and the error box show it.</summary>
    public void Apply(MsiUpdater.State state)
    {
        IsDownloading = state is MsiUpdater.State.Preparing or MsiUpdater.State.Downloading or MsiUpdater.State.Installing;
        HasError = state is MsiUpdater.State.Error;
        var percent = state is MsiUpdater.State.Downloading d ? d.Percent : -1;
        IsProgressIndeterminate = percent < 0;
        Progress = Math.Max(percent, 0) / 100.0;
        StatusText = state switch
        {
            MsiUpdater.State.Preparing => "Подготовка…",
            MsiUpdater.State.Downloading { TotalBytes: > 0 } p =>
                $"Загрузка {MsiUpdater.FormatMb(p.DownloadedBytes)} из {MsiUpdater.FormatMb(p.TotalBytes)}",
            MsiUpdater.State.Downloading p => $"Загрузка {MsiUpdater.FormatMb(p.DownloadedBytes)}",
            MsiUpdater.State.Installing => "Запускаем установщик…",
            MsiUpdater.State.Error e => e.Message,
            _ => "",
        };
    }
}
