using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalriRia.ViewModels;

namespace TalriRia.Views;

/// <summary>
/// Окно виджета.
/// </summary>
public partial class DesktopWidgetWindow : Window
{
    /// <summary>
    /// Loads the markup, wires the timers, window events and context menu to the handlers in
    /// DesktopWidgetWindow.cs, and shows the card for the view model's variant. The window stays
    /// transparent (Opacity 0) until OnOpened has placed it.
    /// </summary>
    public DesktopWidgetWindow(MainViewModel? vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        Host.Content = vm;
        Opacity = 0;

        _guardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _guardTimer.Tick += OnGuardTimerTick;
        _dragEndTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _dragEndTimer.Tick += OnDragEndTimerTick;

        Opened += OnOpened;
        Closed += OnClosed;
        PositionChanged += OnPositionChanged;
        ScalingChanged += OnScalingChanged;

        WidgetMenu.Opening += OnWidgetMenuOpening;
        MenuTopmost.Click += OnMenuTopmostClick;
        MenuHide.Click += OnMenuHideClick;
        MenuOpen.Click += (_, _) =>
        {
            _vm?.NavigateToSettings();
            App.BringMainWindowToFront();
        };
        // The variant items carry their number in Tag ("8").
        foreach (var item in WidgetMenu.Items.OfType<MenuItem>().SelectMany(i => i.Items.OfType<MenuItem>()))
        {
            if (item.Tag is string tag && int.TryParse(tag, out int variant))
            {
                _variantItems.Add((variant, item));
                item.Click += (_, _) => SelectVariant(variant);
            }
        }
        VariantPrev.Click += (_, _) => StepVariant(-1);
        VariantNext.Click += (_, _) => StepVariant(1);

        if (vm != null)
        {
            // A variant this build has no card for (0 = none sent yet) shows the first one it has.
            if (!VariantNames.ContainsKey(vm.DesktopWidgetVariant))
                vm.DesktopWidgetVariant = VariantNames.Keys.First();
            Topmost = vm.IsDesktopWidgetTopmost;
            vm.PropertyChanged += OnVmPropertyChanged;
        }
        ApplyVariant();
    }

    private void SelectVariant(int variant)
    {
        if (_vm != null) _vm.DesktopWidgetVariant = variant;
    }

    private void StepVariant(int step)
    {
        var variants = VariantNames.Keys.OrderBy(v => v).ToList();
        int current = variants.IndexOf(_vm?.DesktopWidgetVariant ?? variants[0]);
        SelectVariant(variants[(current + step + variants.Count) % variants.Count]);
    }
}
