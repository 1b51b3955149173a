/*
 * The tray menu window's behaviour: the constructor App calls (view model and the tray icon's
 * rectangle in screen pixels), placement next to that rectangle, the fade-in, the click handlers
 * that turn into TrayMenuAction values for App.OnTrayMenuAction, and closing on Escape, on a click
 * outside the cards or when the window loses focus. The visual tree comes from Populate
 * (TrayMenuWindow.axaml.cs) and the icon geometries from TrayMenuWindow.Icons.cs; there is no
 * markup. The DataContext is a TrayMenuModel over the MainViewModel, disposed on close.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.ViewModels;

namespace TalriRia.Views;

public partial class TrayMenuWindow
{
    /// <summary>Room around the cards for their shadows.</summary>
    private const double ShadowMargin = 26;

    private static readonly string[] VariantLabels = { "Полное меню", "Компактное меню" };
    private static readonly string[] IconStyleLabels = { "Иконки: свои", "Иконки: обмен" };

    private readonly PixelRect _anchor;
    private readonly TrayMenuModel _model;
    private bool _closing;
    private int _variant;
    private int _iconStyle;

    /// <summary>Raised for a navigation row, the VPN switch or exit.</summary>
    public event Action<TrayMenuAction>? ActionRequested;

    public TrayMenuWindow(MainViewModel vm, PixelRect anchor)
    {
        _anchor = anchor;
        _model = new TrayMenuModel(vm);
        Populate(null!, this);
        DataContext = _model;
        ApplyVariant();
        ApplyIconStyleLabel();

        // Near the icon until Place runs; the cards stay transparent until then.
        Position = new PixelPoint(anchor.X, anchor.Y);
        Opened += OnMenuOpened;
        Deactivated += (_, _) => CloseMenu();
        Closed += (_, _) => _model.Dispose();
        KeyDown += OnMenuKeyDown;
    }

    /// <summary>Closes the menu once; later calls do nothing.</summary>
    public void CloseMenu()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    private void OnMenuOpened(object? sender, EventArgs e)
    {
        // After the first layout the size is known: place the window, then fade the cards in.
        Dispatcher.UIThread.Post(() =>
        {
            if (_closing) return;
            Place();
            if (this.FindControl<StackPanel>("Host") is { } host)
            {
                host.Opacity = 1;
                host.RenderTransform = TransformOperations.Parse("translateY(0px)");
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Centres the window on the icon horizontally and puts it above the icon when the icon is in
    /// the lower half of its screen (bottom taskbar), below otherwise; always inside the work area.
    /// </summary>
    private void Place()
    {
        var screen = Screens.ScreenFromPoint(_anchor.Center) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen == null) return;
        var area = screen.WorkingArea;
        double scale = screen.Scaling > 0 ? screen.Scaling : 1;
        int w = (int)Math.Ceiling(Bounds.Width * scale);
        int h = (int)Math.Ceiling(Bounds.Height * scale);

        int x = _anchor.Center.X - w / 2;
        int y = _anchor.Center.Y > area.Center.Y ? _anchor.Y - h : _anchor.Bottom;
        x = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - w));
        y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - h));
        Position = new PixelPoint(x, y);
    }

    private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press on the backdrop itself (the shadow margin or a gap) closes the menu.
        if (ReferenceEquals(e.Source, sender)) CloseMenu();
    }

    private void OnNavClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TrayMenuAction? action = ((sender as Control)?.Tag as string) switch
        {
            "home" => TrayMenuAction.Home,
            "support" => TrayMenuAction.Support,
            "profile" => TrayMenuAction.Profile,
            "exit" => TrayMenuAction.Exit,
            _ => null
        };
        if (action is not { } a) return;
        CloseMenu();
        ActionRequested?.Invoke(a);
    }

    private void OnToggleClick(object? sender, RoutedEventArgs e)
    {
        // The menu stays open so the switch shows the new state.
        e.Handled = true;
        ActionRequested?.Invoke(TrayMenuAction.ToggleVpn);
    }

    private void OnPrevVariant(object? sender, RoutedEventArgs e) => StepVariant(-1);

    private void OnNextVariant(object? sender, RoutedEventArgs e) => StepVariant(1);

    private void StepVariant(int step)
    {
        _variant = (_variant + step + VariantLabels.Length) % VariantLabels.Length;
        ApplyVariant();
    }

    /// <summary>Variant 0 shows the full card, 1 the compact one.</summary>
    private void ApplyVariant()
    {
        if (this.FindControl<Border>("Card") is { } card) card.IsVisible = _variant == 0;
        if (this.FindControl<Border>("Strict") is { } strict) strict.IsVisible = _variant == 1;
        if (this.FindControl<TextBlock>("DebugText") is { } text) text.Text = VariantLabels[_variant];
    }

    /// <summary>Swaps every menu icon for its counterpart from the other card's set.</summary>
    private void OnIconStyleClick(object? sender, RoutedEventArgs e)
    {
        _iconStyle = 1 - _iconStyle;
        foreach (var path in this.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>())
        {
            if (ReferenceEquals(path.Data, SupportMicIcon)) path.IsVisible = _iconStyle == 0;
            else path.Data = SwapIcon(path.Data);
        }
        ApplyIconStyleLabel();
    }

    private void ApplyIconStyleLabel()
    {
        if (this.FindControl<Button>("IconStyleBtn") is { } button) button.Content = IconStyleLabels[_iconStyle];
    }

    private static Geometry? SwapIcon(Geometry? icon)
    {
        (Geometry A, Geometry B)[] pairs =
        {
            (HomeRoundedIcon, HomeIcon), (SupportIcon, ChatIcon), (AccountIcon, ProfileIcon), (LogoutIcon, LogoutAltIcon)
        };
        foreach (var (a, b) in pairs)
        {
            if (ReferenceEquals(icon, a)) return b;
            if (ReferenceEquals(icon, b)) return a;
        }
        return icon;
    }

    /// <summary>Escape closes; Up and Down move focus among the visible navigation rows.</summary>
    private void OnMenuKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseMenu();
            return;
        }
        if (e.Key is not (Key.Up or Key.Down)) return;

        var buttons = this.GetVisualDescendants().OfType<Button>().Where(IsNavigableButton).ToList();
        if (buttons.Count == 0) return;
        int current = buttons.FindIndex(IsFocusedButton);
        int next = current < 0
            ? (e.Key == Key.Down ? 0 : buttons.Count - 1)
            : (current + (e.Key == Key.Down ? 1 : buttons.Count - 1)) % buttons.Count;
        buttons[next].Focus(NavigationMethod.Directional);
        e.Handled = true;
    }

    // Icon geometries for the deferred resources Populate registers; all come from the shared set
    // in TrayMenuWindow.Icons.cs. The full card uses the outline/headset/profile/exit-outline
    // icons, the compact card the line/chat/user/exit-line ones.
    private static Geometry BuildTrayHomeLine() => HomeIcon;
    private static Geometry BuildTrayHomeOutline() => HomeRoundedIcon;
    private static Geometry BuildTrayHeadsetLine() => SupportIcon;
    private static Geometry BuildTrayHeadsetMic() => SupportMicIcon;
    private static Geometry BuildTrayProfileLine() => AccountIcon;
    private static Geometry BuildTrayChatLine() => ChatIcon;
    private static Geometry BuildTrayUserLine() => ProfileIcon;
    private static Geometry BuildTrayExitLine() => LogoutAltIcon;
    private static Geometry BuildTrayExitOutline() => LogoutIcon;
}
