using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>One service of the service check sheet: its name, a spinner while it is probed, then its state and latency.</summary>
public partial class ServiceCheckRowViewModel : ViewModelBase
{
    private readonly ServiceCheckTexts _texts;

    public ServiceCheckRowViewModel(ServiceCheckItem item, ServiceCheckTexts texts)
    {
        Item = item;
        _texts = texts;
    }

    public ServiceCheckItem Item { get; }

    public string Name => Item.Title;
    public string HostDisplay => Item.Url.Host;
    public string ShortText => ServiceCheckRule.Letter(Item.Title);

    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private bool _separatorVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult), nameof(IsOk), nameof(IsSlow), nameof(IsDown), nameof(StatusDisplay), nameof(LatencyDisplay))]
    private ServiceCheckVerdict? _verdict;

    partial void OnVerdictChanged(ServiceCheckVerdict? value)
    {
        if (value != null) IsChecking = false;
    }

    public bool HasResult => Verdict != null;
    public bool IsOk => Verdict?.State == ServiceCheckState.Ok;
    public bool IsSlow => Verdict?.State == ServiceCheckState.Slow;
    public bool IsDown => Verdict?.State == ServiceCheckState.Down;

    /// <summary>The latency for a service that answered, else the state's word ("Не отвечает").</summary>
    public string StatusDisplay => ServiceCheckRule.MsText(_texts, Verdict) ?? ServiceCheckRule.StatusText(_texts, Verdict) ?? "";
    public string LatencyDisplay => ServiceCheckRule.MsText(_texts, Verdict) ?? "";

    // No service icons ship with the program: every row shows its letter badge.
    public bool IsServiceCheckLetterRow => true;
    public bool HasSvcIcon => false;
    public bool ShowAppIcon => false;
    public IImage? SvcIconImage => null;
    public IImage? AppIconImage => null;
    public double SvcIconSize => 0;
    public IBrush? IconBackgroundBrush => null;
}
