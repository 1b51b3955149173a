using CommunityToolkit.Mvvm.ComponentModel;
using TalriRia.Services;
using TalriRia.Services.Email;
using TalriRia.Services.VpnApi;

namespace TalriRia.ViewModels;

/// <summary>
/// E-mail: the sheet that links or changes the e-mail or restores a subscription by it (opened from the
/// Settings rows, the Home restore link and the after-payment invitation), and the one-time restore promo.
/// </summary>
public partial class MainViewModel
{
    private const string RestorePromoSeenKey = "restore_promo.seen";

    private IEmailLinkRepository? _emailRepo;

    /// <summary>The backend's e-mail endpoints, through the API client of the moment.</summary>
    private IEmailLinkRepository EmailRepo => _emailRepo ??=
        JournalEmailRepository.Wrap(new ApiEmailLinkRepository(() => _vpn.ApiClient), TesterJournal.Instance);

    /// <summary>The next sheet opens as the after-payment invitation.</summary>
    private bool _emailSheetAfterPay;

    /// <summary>When the e-mail sheet last opened, and whether this launch invited after a payment: a launch page waits (LaunchPageRule).</summary>
    private long? _lastEmailSheetMs;
    private bool _afterPayShownThisLaunch;

    /// <summary>The open sheet (EmailSheetView's data context); null while it is closed.</summary>
    [ObservableProperty] private EmailSheetViewModel? _emailSheet;

    /// <summary>The restore promo (RestorePromoView's data context); null while it is not shown.</summary>
    [ObservableProperty] private RestorePromoViewModel? _restorePromo;

    public bool IsHomeRestoreLinkVisible =>
        EmailEntryPoints.Compute(SettingsEmailConfig, IsSubscriptionActive, false, HomeOfferTexts != null, false, IsMainLoading)
            .HomeRestoreLink;

    public string HomeRestorePrefix => EmailSaveTexts.HomeRestorePrefix;
    public string HomeRestoreLinkText => EmailSaveTexts.HomeRestoreLink;

    /// <summary>The flag the entry points raise opens a new flow for EmailSheetPurpose; lowering it drops it.</summary>
    partial void OnIsEmailSheetVisibleChanged(bool value)
    {
        if (EmailSheet is { } old)
        {
            EmailSheet = null;
            old.Flow.Abandon();
            old.Dispose();
        }
        if (!value) return;

        _lastEmailSheetMs = Environment.TickCount64;
        var config = SettingsEmailConfig;
        var flow = new EmailLinkFlow(EmailSheetPurpose, EmailRepo,
            track: name =>
            {
                // The journal takes the track in its e-mail section, not as a support event.
                SupportLogService.Instance.LogAt(name, null, DateTime.Now, journal: false);
                var (text, error) = JournalText.EmailTrack(name);
                TesterJournal.Instance.Email(text, error);
            },
            maxEmailLength: config?.MaxLength ?? EmailLinkFlow.MaxEmailLength,
            linkedEmail: config?.Linked == true ? config.Email : null,
            pending: new KeyValueEmailPendingStore(_settings));
        var sheet = new EmailSheetViewModel(flow, _emailSheetAfterPay);
        _emailSheetAfterPay = false;
        sheet.CloseRequested += () => IsEmailSheetVisible = false;
        sheet.GoHomeRequested += () => { IsEmailSheetVisible = false; NavigateToHome(); };
        sheet.SupportRequested += () => { IsEmailSheetVisible = false; NavigateToSupport(); };
        sheet.RefreshMainRequested += () => _ = LoadMainData();
        EmailSheet = sheet;
        sheet.Start();
    }

    /// <summary>/main's e-mail part: server texts and domains, the Home link, the invitation, the promo.</summary>
    private void ApplyEmail()
    {
        var config = SettingsEmailConfig;
        EmailFeature.Resolve(config);
        OnPropertyChanged(nameof(IsHomeRestoreLinkVisible));
        CheckEmailAfterPay(config);
        _ = ShowRestorePromoAsync(config);
    }

    /// <summary>A payment that moved the expiry on by a day invites to link the e-mail (EmailAfterPay).</summary>
    private void CheckEmailAfterPay(EmailConfig? config)
    {
        var memory = new EmailAfterPayMemory(_settings);
        var expire = MainData?.Main?.SubExpireTs ?? MainData?.SubExpireTs ?? 0;
        if (!memory.Check(config?.Enabled == true && config.AfterPayPrompt == true, config?.Linked == true,
                IsSubscriptionActive, expire) || IsEmailSheetVisible) return;
        memory.MarkShown(expire);
        _emailSheetAfterPay = _afterPayShownThisLaunch = true;
        OpenEmailSheet("link");
    }

    // ---- Restore promo: once per device, decided once per launch (RestorePromoRule) ----

    private readonly bool _onboardingPendingAtStart = new AppSettingsService().GetOnboardingShownAt() == 0;
    private bool _restorePromoDecided;

    private async Task ShowRestorePromoAsync(EmailConfig? config)
    {
        if (_restorePromoDecided || IsOnboardingPending) return;
        var decision = RestorePromoRule.Decide(config, _settings.GetEmailValue(RestorePromoSeenKey) != null,
            IsSubscriptionActive, _onboardingPendingAtStart, HomeOfferTexts != null);
        if (decision == RestorePromoDecision.NotNow) return;
        _restorePromoDecided = true;
        if (decision != RestorePromoDecision.Show) return;
        await Task.Delay(RestorePromoRule.Delay(_onboardingPendingAtStart));
        if (IsEmailSheetVisible) return;
        _settings.SetEmailValue(RestorePromoSeenKey, "1");
        RestorePromo = new RestorePromoViewModel(
            () => { RestorePromo = null; OpenEmailSheet("restore"); },
            () => RestorePromo = null);
    }
}
