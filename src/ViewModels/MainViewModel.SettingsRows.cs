using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;
using TalriRia.Services.Avatar;
using TalriRia.Services.Email;
using TalriRia.Services.Update;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

/// <summary>
/// The Settings (Profile) tab: its header, the theme, always-on VPN and tray icon switches, and the
/// rows that open other screens. Those rows only raise the flag their screen reads.
/// </summary>
public partial class MainViewModel
{
    // ---- Header and rows built from /main ----

    private EmailConfig? SettingsEmailConfig => MainData?.Main?.Email ?? MainData?.Email;

    private ProfileOffer CurrentProfileOffer => ProfileRows.Offer(SettingsEmailConfig, IsSubscriptionActive, false);

    private ProfileRule.Header ProfileHeader => MainData == null
        ? ProfileRule.Default
        : ProfileRule.Compute(ProfileRule.Email(SettingsEmailConfig), IsSubscriptionActive,
            MainData.Main?.SubExpireTs ?? MainData.SubExpireTs,
            MainData.Main?.ServerTime ?? MainData.ServerTime ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            MainData.SubPanel?.Title ?? "", emailAvailable: ProfileRule.Available(SettingsEmailConfig), offer: CurrentProfileOffer);

    private EmailEntryPoints EmailRows => EmailEntryPoints.Compute(SettingsEmailConfig, IsSubscriptionActive, false, false, false);

    private ProfileRows.FirstBlock FirstBlock => ProfileRows.Compute(ProfileHeader.Email != null, CurrentProfileOffer,
        MainData?.SubPanel != null, SettingsEmailConfig?.ChangeEnabled == true,
        EmailRows.LinkedRow, EmailRows.SaveRow, EmailRows.RestoreRow);

    public string ProfileTitle => ProfileHeader.Title;
    public string? ProfileSubtitle => ProfileHeader.Subtitle;
    /// <summary>The linked e-mail the header shows (its avatar draws the letter or the photo of it).</summary>
    public string? ProfileEmail => ProfileHeader.Email;

    /// <summary>The header offers to save or restore the subscription by e-mail.</summary>
    public bool IsProfileOfferTappable => !ProfileHeader.Passive && ProfileHeader.Email == null;

    /// <summary>The photo can be changed once an e-mail is linked and the server allows it.</summary>
    public bool IsAvatarEditable => ProfileHeader.Email != null && AvatarRule.Editable(MainData?.Main?.Avatar, _avatarStore?.HasPhoto == true);

    public string AvatarBadgeText => AvatarTexts.Badge;

    public bool IsSubscriptionRowVisible => FirstBlock.Hub;
    public string SubscriptionRowText => ProfileTexts.HubRow;
    public string? SubscriptionRowValue => ProfileHeader.HubSubtitle;

    public bool IsEmailLinkedRowVisible => FirstBlock.LinkedRow;
    public string EmailLinkedValue => EmailRows.LinkedValue;
    public bool IsEmailChangeRowVisible => FirstBlock.ChangeRow;
    public string EmailChangeRowText => ProfileTexts.ChangeMailRow;
    public bool IsEmailSaveRowVisible => FirstBlock.SaveRow;
    public string EmailSaveRowText => ProfileTexts.SaveTitle;
    public bool IsEmailRestoreRowVisible => FirstBlock.RestoreRow;
    public string EmailRestoreRowText => ProfileTexts.RestoreTitle;

#if DEBUG
    private const bool DebugBuild = true;
#else
    private const bool DebugBuild = false;
#endif

    public bool IsSupportLogsRowVisible =>
        ProfileRows.SupportLogsVisible(ProfileRows.LogsFlag(MainData?.Main?.Logs), DebugBuild, TesterBuild);

    /// <summary>The rows above follow MainData (their texts may be replaced by /main's e-mail texts).</summary>
    private static readonly string[] MainDataRows =
    [
        nameof(ProfileTitle), nameof(ProfileSubtitle), nameof(ProfileEmail), nameof(IsProfileOfferTappable),
        nameof(IsAvatarEditable), nameof(AvatarBadgeText), nameof(IsSubscriptionRowVisible),
        nameof(SubscriptionRowText), nameof(SubscriptionRowValue), nameof(IsEmailLinkedRowVisible),
        nameof(EmailLinkedValue), nameof(IsEmailChangeRowVisible), nameof(EmailChangeRowText),
        nameof(IsEmailSaveRowVisible), nameof(EmailSaveRowText), nameof(IsEmailRestoreRowVisible),
        nameof(EmailRestoreRowText), nameof(IsSupportLogsRowVisible)
    ];

    /// <summary>
    /// Every change of MainData (a new /main, or a part of it replaced and MainData raised again)
    /// refreshes those rows; OnMainDataChanged is taken by the Home card and the chat.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName != nameof(MainData)) return;
        foreach (var name in MainDataRows) OnPropertyChanged(name);
    }

    /// <summary>
    /// /main's parts for this tab: always-on and the update-check row (kept for the next start).
    /// Runs last in ApplyMainData, so the rows are read again once the other parts (e-mail texts) are in.
    /// </summary>
    private void ApplySettingsRows(MainResponse main)
    {
        foreach (var name in MainDataRows) OnPropertyChanged(name);
        ApplyAlwaysOnConfig(main.Main?.AlwaysOn);
        _settings.SetUpdateCheckRowVisible(ManualUpdateCheck.RowVisible(main.Main?.UpdateCheckRow));
        OnPropertyChanged(nameof(IsUpdateCheckRowVisible));
    }

    // ---- Screens opened from the rows (each screen reads its flag) ----

    [ObservableProperty] private bool _isEmailSheetVisible;
    [ObservableProperty] private EmailPurpose _emailSheetPurpose;
    [ObservableProperty] private bool _isAvatarSheetVisible;
    [ObservableProperty] private bool _isSupportLogsVisible;
    [ObservableProperty] private bool _isSubscriptionManagementVisible;

    /// <summary>Opens the e-mail sheet for "link", "change" or "restore".</summary>
    [RelayCommand]
    private void OpenEmailSheet(string? purpose)
    {
        EmailSheetPurpose = EmailPurposeExtensions.ParsePurpose(purpose) ?? EmailPurpose.Link;
        IsEmailSheetVisible = true;
    }

    /// <summary>The header's offer opens the sheet for what it offers.</summary>
    [RelayCommand]
    private void OpenProfileOffer() =>
        OpenEmailSheet(CurrentProfileOffer == ProfileOffer.Restore ? "restore" : "link");

    [RelayCommand]
    private void OpenAvatarSheet() => IsAvatarSheetVisible = true;

    [RelayCommand]
    private void OpenSupportLogs() => IsSupportLogsVisible = true;

    [RelayCommand]
    private void OpenSubscriptionManagement() => IsSubscriptionManagementVisible = true;

    // ---- Theme ----

    private AppTheme _theme = App.GetCurrentTheme();

    /// <summary>0 Auto, 1 Light, 2 Dark (the AppTheme values); applied at once and saved.</summary>
    public int ThemeIndex
    {
        get => (int)_theme;
        set
        {
            if (value is < 0 or > 2 || value == (int)_theme) return;
            _theme = (AppTheme)value;
            App.Instance?.SetAndSaveTheme(_theme);
            OnPropertyChanged();
        }
    }

    // ---- Always-on VPN ----

    /// <summary>The server allows always-on (AlwaysOnGate); set by ApplyAlwaysOnConfig.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAlwaysOnVpnEnabled))]
    private bool _isAlwaysOnAllowed;

    /// <summary>Effective state: the user's switch counts only where the server allows it.</summary>
    public bool IsAlwaysOnVpnEnabled
    {
        get => AlwaysOnGate.Effective(IsAlwaysOnAllowed, _settings.GetAlwaysOnVpnEnabled());
        set
        {
            // Refused where the server does not allow it: the switch falls back to off.
            if (!value || IsAlwaysOnAllowed)
            {
                _settings.SetAlwaysOnVpnEnabled(value);
                _ = SendAlwaysOnAsync();
            }
            OnPropertyChanged();
            CheckAlwaysOnReminder();
        }
    }

    /// <summary>
    /// Takes the server's always-on field (literal true or {"enabled":true,"sub_guard":…}): the gate
    /// and the subscription guard settings, then shows a due guard reminder.
    /// </summary>
    public void ApplyAlwaysOnConfig(JsonElement? field)
    {
        IsAlwaysOnAllowed = AlwaysOnGate.Allowed(field);
        _settings.SetAlwaysOnSubGuardJson(AlwaysOnSubGuardConfig.Parse(field).ToJson());
        _ = SendAlwaysOnAsync();
        CheckAlwaysOnReminder();
    }

    /// <summary>Hands the VPN service the effective always-on state and its subscription guard.</summary>
    private async Task SendAlwaysOnAsync()
    {
        var (em, scg, deadAfter) = AlwaysOnSubGuard.ServicePayload(IsAlwaysOnAllowed, _settings.GetAlwaysOnVpnEnabled(),
            AlwaysOnSubGuardConfig.FromJson(_settings.GetAlwaysOnSubGuardJson()));
        var reply = await _vpn.SetAlwaysOnAsync(em, scg, deadAfter);
        if (!reply.Success) FileLogger.Instance.LogWarning("MainViewModel", "always-on not delivered: " + reply.Message);
    }

    /// <summary>
    /// While the guard is active, reminds once per threshold before the subscription ends, unless
    /// the renewal reminders already cover it or the subscription renews itself. Waits while
    /// another alert is on screen.
    /// </summary>
    private void CheckAlwaysOnReminder()
    {
        var cfg = AlwaysOnSubGuardConfig.FromJson(_settings.GetAlwaysOnSubGuardJson());
        var expire = MainData?.Main?.SubExpireTs ?? MainData?.SubExpireTs ?? 0;
        if (!AlwaysOnSubGuard.Active(IsAlwaysOnAllowed, _settings.GetAlwaysOnVpnEnabled(), cfg) || expire <= 0
            || IsInfoAlertDialogVisible) return;
        var renewal = MainData?.Main?.RenewalNudges;
        var nudges = renewal ?? RenewalNudgeConfig.Default;
        var variant = nudges.ResolveVariant(nudges.ResolveVariantName(HardwareIdService.Instance.GetVendorId()));
        if (AlwaysOnSubGuard.SkipForRenewalNudges(renewal != null && nudges.IsEnabled, variant.ToastPreEff,
                nudges.PreDaysEff.Length > 0, nudges.SkipRecurringEff, MainData?.SubPanel?.State == "active_recurring"))
            return;
        var (savedExpire, shown) = _settings.GetSubGuardRemindState();
        if (savedExpire != expire) shown = [];
        var now = MainData?.Main?.ServerTime ?? MainData?.ServerTime ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (AlwaysOnSubGuard.DueReminder(expire, now, cfg.RemindDays, shown) is not { } due) return;
        _settings.SetSubGuardRemindState(expire, AlwaysOnSubGuard.MarkShown(cfg.RemindDays, shown, due.ThresholdDays));
        InfoAlertTitle = AlwaysOnSubGuard.ReminderTitle(due.DaysLeft);
        InfoAlertMessage = AlwaysOnSubGuard.ReminderMessage;
        IsInfoAlertDialogVisible = true;
    }

    // ---- Tray status icon ----

    [ObservableProperty] private bool _isTrayStatusIconEnabled = new AppSettingsService().GetTrayStatusIconEnabled();

    partial void OnIsTrayStatusIconEnabledChanged(bool value) => _settings.SetTrayStatusIconEnabled(value);

    public void SetTrayStatusIconEnabled(bool enabled) => IsTrayStatusIconEnabled = enabled;

    // ---- Desktop widget ----

    [RelayCommand]
    private void ToggleDesktopWidget() => SetDesktopWidgetEnabled(!IsDesktopWidgetEnabled, "settings");

    // ---- Manual update check ----

    /// <summary>The row shows only where the server turned it on (kept in settings).</summary>
    public bool IsUpdateCheckRowVisible => _settings.GetUpdateCheckRowVisible();

    /// <summary>The row's caption: empty, checking, latest or failed (UpdateCheckTexts).</summary>
    [ObservableProperty] private string _updateCheckStatus = "";

    /// <summary>An update found here is published by AppUpdateManager; its own screen shows it.</summary>
    [RelayCommand]
    private async Task CheckForUpdates()
    {
        var api = _vpn.ApiClient;
        if (api == null) { UpdateCheckStatus = UpdateCheckTexts.Failed; return; }
        UpdateCheckStatus = UpdateCheckTexts.Checking;
        var (outcome, _) = await AppUpdateManager.CheckManualAsync(() => FetchAppVersion(api));
        UpdateCheckStatus = outcome switch
        {
            ManualCheckOutcome.Latest => UpdateCheckTexts.Latest,
            ManualCheckOutcome.Failed => UpdateCheckTexts.Failed,
            ManualCheckOutcome.Busy => UpdateCheckTexts.Checking,
            _ => "",
        };
    }
}
