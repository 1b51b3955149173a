/*
 * The routing tab ("Сайты") and what goes with it: the services and the user's own sites that the
 * "sites" mode sends through the VPN (kept in settings and handed to the VPN service), the confirm
 * for turning smart mode off, the background sync of routing data from /main's versions, and the
 * service check sheet that probes a list of services and shows each one's state and latency.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

public partial class MainViewModel
{
    // ---- Sites and services ----

    /// <summary>Services from /main's routing with their switches; Domain holds the service's name.</summary>
    public ObservableCollection<SiteRowItem> SitesServices { get; } = new();

    /// <summary>The user's own sites, as kept in settings.</summary>
    public ObservableCollection<SiteRowItem> SitesCustomDomains { get; } =
        new(new AppSettingsService().GetSitesCustomDomains()?.Select(SiteRow) ?? []);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddSiteCommand))]
    private string _newSiteDomain = "";

    /// <summary>/main's routing may leave out the own-site entry.</summary>
    public bool IsCustomDomainAllowed => MainData?.Routing?.AllowCustomDomain != false;

    private static SiteRowItem SiteRow(string name) => new() { Domain = name, Letter = ServiceCheckRule.Letter(name) };

    /// <summary>Hands /main's routing to the tab (service rows) and starts the routing data sync.</summary>
    private void ApplyRouting(MainResponse main)
    {
        var selected = _settings.GetSitesSelectedServices() ?? [];
        foreach (var row in SitesServices) row.PropertyChanged -= OnServiceRowChanged;
        SitesServices.Clear();
        foreach (var service in main.Routing?.Services ?? [])
        {
            var item = new SiteRowItem
            {
                Key = service.Key, Domain = service.Name, Letter = ServiceCheckRule.Letter(service.Name), Domains = service.Domains,
                Subtitle = string.Join(", ", service.Domains), IsEnabled = selected.Contains(service.Key)
            };
            item.PropertyChanged += OnServiceRowChanged;
            SitesServices.Add(item);
        }
        SyncRoutingData(main.Main?.GeoipVersion, main.Routing?.ListsVersion);
        // A user who has never chosen a mode starts in /main's default one; a saved choice wins.
        if (_settings.GetRoutingMode() == null && main.Routing?.DefaultMode is { } mode) SelectedRoutingMode = (RoutingMode)mode;
        _settings.SetServiceCheckJson(ServiceCheckLever.Remember(main.Main?.ServiceCheck)!);
    }

    /// <summary>A service switched on moves the routing to the sites mode; any switch is saved and sent.</summary>
    private void OnServiceRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SiteRowItem.IsEnabled)) return;
        _settings.SetSitesSelectedServices(SitesServices.Where(r => r.IsEnabled).Select(r => r.Key).ToList());
        if (sender is SiteRowItem { IsEnabled: true } && SelectedRoutingMode != RoutingMode.Sites && CanPick(RoutingMode.Sites))
            SelectMode(RoutingMode.Sites);
        else _ = SendRoutingAsync();
    }

    [RelayCommand(CanExecute = nameof(CanAddSite))]
    private Task AddSite()
    {
        var domain = NormalizeDomain(NewSiteDomain);
        NewSiteDomain = "";
        if (domain == null || SitesCustomDomains.Any(r => r.Domain == domain)) return Task.CompletedTask;
        SitesCustomDomains.Add(SiteRow(domain));
        return SaveCustomDomainsAsync();
    }

    private bool CanAddSite() => NormalizeDomain(NewSiteDomain) != null;

    [RelayCommand]
    private Task RemoveSite(SiteRowItem? row) =>
        row != null && SitesCustomDomains.Remove(row) ? SaveCustomDomainsAsync() : Task.CompletedTask;

    private Task SaveCustomDomainsAsync()
    {
        _settings.SaveSitesState(ModeName(SelectedRoutingMode), _settings.GetSitesSelectedServices() ?? [],
            SitesCustomDomains.Select(r => r.Domain).ToList());
        return SendRoutingAsync();
    }

    /// <summary>Hands the mode, the selected services with their module texts (/service_lists), the own sites (in their
    /// ASCII form) and in smart mode the address list to the VPN service; on each change and at Connect.</summary>
    private Task SendRoutingAsync()
    {
        var services = _settings.GetSitesSelectedServices() ?? [];
        if (SelectedRoutingMode == RoutingMode.Smart) _settings.SetEverUsedSmartRouting();
        return _vpn.SetRoutingModeAsync(ModeName(SelectedRoutingMode), services,
            _settings.GetSitesCustomDomains()?.Select(d => Idn.GetAscii(d)), services.ToDictionary(k => k, ServiceListCache.ReadCached),
            SelectedRoutingMode == RoutingMode.Smart ? new GeoDataService().GetCIDRs() : null);
    }

    private static readonly System.Globalization.IdnMapping Idn = new();

    /// <summary>
    /// The host name of what the user typed (a bare domain or a link), lower case, without "www.";
    /// null when it is not a domain name with a dot.
    /// </summary>
    internal static string? NormalizeDomain(string? raw)
    {
        var text = (raw ?? "").Trim();
        if (text.Length == 0) return null;
        if (!text.Contains("://")) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.HostNameType != UriHostNameType.Dns) return null;
        var host = Idn.GetUnicode(uri.IdnHost.TrimEnd('.')).ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        return host.Contains('.') ? host : null;
    }

    // ---- Smart mode off: the confirm's three buttons ----

    [RelayCommand]
    private void SmartModeOff()
    {
        IsSmartModeDialogVisible = false;
        SelectMode(RoutingMode.Full);
    }

    [RelayCommand]
    private void SmartModeKeep() => IsSmartModeDialogVisible = false;

    /// <summary>Turns smart mode off and does not ask again.</summary>
    [RelayCommand]
    private void SmartModeDoNotShow()
    {
        _settings.SetSmartModeSuppressAgitation(true);
        SmartModeOff();
    }

    // ---- Routing data sync ----

    /// <summary>
    /// After the window is up, fetches the address list (/geoip) and the service lists
    /// (/service_lists) when /main names versions other than the cached ones.
    /// </summary>
    private void SyncRoutingData(string? geoipVersion, string? listsVersion)
    {
        var api = _vpn.ApiClient;
        if (api == null) return;
        DeferredStartup.Enqueue("routing_data", () => _ = Task.Run(async () =>
        {
            await new GeoDataService(api).SyncIfVersionChangedAsync(geoipVersion ?? "", _settings);
            await ServiceListCache.SyncIfChangedAsync(listsVersion, () => api.FetchServiceListsAsync());
        }));
    }

    // ---- Service check sheet ----

    private readonly IServiceProbe _serviceProbe = new HttpServiceProbe();
    private ServiceCheckSettings _checkSettings = ServiceCheckRule.Settings(null);
    private DateTime? _checkDoneAt;
    private bool _checkViaVpn;
    private CancellationTokenSource? _checkCts;

    [ObservableProperty] private IReadOnlyList<ServiceCheckSectionViewModel> _serviceCheckSections = [];
    [ObservableProperty] private string _serviceCheckContextLine = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHintCard))]
    private string _serviceCheckHintText = "";

    [ObservableProperty] private bool _showServiceCheckChangeServerButton;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFootnote))]
    private string? _serviceCheckFootnote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServiceCheckRecheckCaption), nameof(IsServiceCheckRecheckEnabled))]
    private bool _isServiceCheckRunning;

    public string ServiceCheckTitle => _checkSettings.Title;
    public string ServiceCheckCloseLabel => _checkSettings.Texts["close"];
    public string ServiceCheckChangeServerCaption => _checkSettings.Texts["change_server"];
    public bool ShowHintCard => ServiceCheckHintText.Length > 0;
    public bool ShowFootnote => !string.IsNullOrEmpty(ServiceCheckFootnote);

    private double? SinceCheck => _checkDoneAt is { } at ? (DateTime.UtcNow - at).TotalSeconds : null;
    private int CooldownLeft => (int)Math.Ceiling(ServiceCheckRule.CooldownLeft(SinceCheck, _checkSettings.Cooldown));
    public string ServiceCheckRecheckCaption => ServiceCheckRule.RetryText(_checkSettings.Texts, IsServiceCheckRunning, CooldownLeft);
    public bool IsServiceCheckRecheckEnabled => !IsServiceCheckRunning && CooldownLeft == 0;

    /// <summary>The status pill opens the service check while the kept lever (the last /main's) is on, instead of the health check.</summary>
    private bool TryOpenServiceCheckFromStatus()
    {
        if (!ServiceCheckRule.OpensCheck(ServiceCheckLever.Enabled(_settings.GetServiceCheckJson()), IsConnected,
                MainData?.Main?.SmartStatus?.Enabled == true, Health == VpnHealth.Problem))
            return false;
        _ = ToggleServiceCheck();
        return true;
    }

    /// <summary>Opens the sheet (with the last results while they are fresh, else a new check) or closes it.</summary>
    [RelayCommand]
    private Task ToggleServiceCheck()
    {
        if (IsSheetServiceCheck)
        {
            _checkCts?.Cancel();
            CloseSheet();
            return Task.CompletedTask;
        }
        IsSheetServiceCheck = true;
        if (SinceCheck is { } age && ServiceCheckRule.CacheUsable(age, _checkSettings.CacheFor, _checkViaVpn == IsConnected))
        {
            ServiceCheckContextLine = ServiceCheckRule.Status(_checkSettings.Texts, false, _checkViaVpn, (int)age);
            return Task.CompletedTask;
        }
        return RunServiceCheck();
    }

    /// <summary>Probes every service of /main's list (or the kept one, or the built-in one) at once and shows each result as it comes.</summary>
    [RelayCommand]
    private async Task RunServiceCheck()
    {
        if (IsServiceCheckRunning) return;
        var settings = MainData?.Main?.ServiceCheck is { } check ? ServiceCheckRule.Settings(check) : ServiceCheckLever.Settings(_settings.GetServiceCheckJson());
        var viaVpn = IsConnected;
        _checkSettings = settings;
        _checkDoneAt = null;
        OnPropertyChanged(nameof(ServiceCheckTitle));
        var rows = settings.Items.Select(i => new ServiceCheckRowViewModel(i, settings.Texts) { IsChecking = true }).ToList();
        ShowServiceCheckRows(rows);
        ServiceCheckHintText = "";
        ShowServiceCheckChangeServerButton = false;
        ServiceCheckFootnote = null;
        IsServiceCheckRunning = true;
        ServiceCheckContextLine = ServiceCheckRule.Status(settings.Texts, true, viaVpn, null);

        _checkCts = new CancellationTokenSource();
        var ui = SynchronizationContext.Current;
        var verdicts = new ConcurrentDictionary<ServiceCheckItem, ServiceCheckVerdict>();
        void Show(ServiceCheckItem item, ServiceCheckVerdict verdict)
        {
            verdicts[item] = verdict;
            var row = rows.First(r => r.Item == item);
            if (ui == null) row.Verdict = verdict;
            else ui.Post(_ => row.Verdict = verdict, null);
        }
        try
        {
            await ServiceCheckRunner.RunAsync(settings.Items, _serviceProbe, Show, _checkCts.Token, settings.Timeout, settings.SlowAfter);
        }
        finally
        {
            IsServiceCheckRunning = false;
        }
        if (_checkCts.IsCancellationRequested) return;

        _checkDoneAt = DateTime.UtcNow;
        _checkViaVpn = viaVpn;
        var down = rows.Where(r => verdicts.TryGetValue(r.Item, out var v) && v.IsDown).ToList();
        var order = ServiceCheckRule.Order(rows.Select(r => r.Item.Id).ToList(), down.Select(r => r.Item.Id).ToHashSet(), settings.SortFailedFirst);
        ShowServiceCheckRows(order.Select(id => rows.First(r => r.Item.Id == id)).ToList());
        var hint = ServiceCheckRule.Hint(down.Count, down.Count(r => r.Item.Local), viaVpn);
        ServiceCheckHintText = ServiceCheckRule.HintKey(hint) is { } key ? settings.Texts[key] : "";
        ShowServiceCheckChangeServerButton = hint == ServiceCheckHint.ChangeServer;
        ServiceCheckFootnote = ServiceCheckRule.FooterText(settings, MainData?.Routing?.Disclaimer);
        ServiceCheckContextLine = ServiceCheckRule.Status(settings.Texts, false, viaVpn, null);
        _ = CountDownServiceCheckAsync();
    }

    private void ShowServiceCheckRows(IReadOnlyList<ServiceCheckRowViewModel> rows) =>
        ServiceCheckSections = ServiceCheckRule.Sections(rows, r => r.Item.Group)
            .Select(s => new ServiceCheckSectionViewModel(s.Name, s.Rows)).ToList();

    /// <summary>Keeps the recheck button's countdown current until the cooldown is over.</summary>
    private async Task CountDownServiceCheckAsync()
    {
        do
        {
            OnPropertyChanged(nameof(ServiceCheckRecheckCaption));
            OnPropertyChanged(nameof(IsServiceCheckRecheckEnabled));
            if (CooldownLeft == 0) return;
            await Task.Delay(1000);
        } while (true);
    }

    /// <summary>The hint's button: closes the sheet and moves to another server.</summary>
    [RelayCommand]
    private async Task OpenServiceCheckRouterSettings()
    {
        CloseSheet();
        if (ChangeServerCommand.CanExecute(null)) await ChangeServerCommand.ExecuteAsync(null);
    }
}
