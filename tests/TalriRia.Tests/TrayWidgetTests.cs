using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.Services;
using TalriRia.ViewModels;
using TalriRia.Views;
using static TalriRia.Tests.StandIns;

namespace TalriRia.Tests;

/// <summary>The tests below switch the VPN service stand-in, the widget setting and the App's lifetime, so they run alone.</summary>
[CollectionDefinition(nameof(TrayWidgetTests), DisableParallelization = true)]
public class TrayWidgetCollection;

/// <summary>The desktop widget, hiding to the tray, the tray menus and the tray status icon (jobs 11–16, 46).</summary>
[Collection(nameof(TrayWidgetTests))]
public class TrayWidgetTests
{
    private static async Task<bool> ServiceConnected() => (await Service("state")).GetProperty("connected").GetBoolean();

    /// <summary>A paid device with the service off, as the program sees it at start.</summary>
    private static async Task<MainViewModel> Paid()
    {
        await State("""{"subscription":{"active":true}}""", Device);
        await Service("disconnect");
        return new MainViewModel(new VpnService());
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (await done()) return;
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// The program's desktop lifetime as App.OnFrameworkInitializationCompleted sets it up: a shown
    /// MainWindow over the view model. The headless App runs without one and Avalonia refuses the
    /// setter after start, so the field behind it is set; Dispose puts the headless value back.
    /// </summary>
    private sealed class Desktop : IDisposable
    {
        private static readonly FieldInfo LifetimeField = typeof(Application)
            .GetField("_applicationLifetime", BindingFlags.Instance | BindingFlags.NonPublic)!;
        private readonly object? _before = LifetimeField.GetValue(Application.Current);
        public readonly MainWindow Window;

        public Desktop(MainViewModel vm)
        {
            Window = new MainWindow { DataContext = vm };
            LifetimeField.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = Window });
            Window.Show();
        }

        public App App => (App)Application.Current!;

        /// <summary>Runs one of App's private tray handlers, as the tray does.</summary>
        public object? Invoke(string method, params object[] args) =>
            typeof(App).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(App, args);

        public void Dispose() => LifetimeField.SetValue(Application.Current, _before);
    }

    /// <summary>Windows opened and not closed since the tests started (the widget and the tray menu open their own).</summary>
    private static readonly List<Window> Windows = new();

    static TrayWidgetTests()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Windows.Add((Window)s!));
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (s, _) => Windows.Remove((Window)s!));
    }

    private static T? Open<T>() where T : Window => Windows.OfType<T>().SingleOrDefault(w => w.IsVisible);

    private static Button Named(Visual root, string name) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => b.Name == name);

    /// <summary>Presses the button as a user does (its Click handlers and Command), through its automation peer.</summary>
    private static void Click(Button button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    // ---- Desktop widget ----

    /// <summary>Opens the widget the way the Settings row does; the caller turns it off again.</summary>
    private static DesktopWidgetWindow SwitchOnInSettings(MainViewModel vm)
    {
        vm.SetDesktopWidgetEnabled(false, "test");
        DesktopWidgetHost.Attach(vm);
        vm.ToggleDesktopWidgetCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        return Open<DesktopWidgetWindow>() ?? throw new InvalidOperationException("widget not shown");
    }

    [AvaloniaFact]
    public void Settings_switch_shows_the_widget_window()
    {
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        try
        {
            var widget = SwitchOnInSettings(vm);

            Assert.True(vm.IsDesktopWidgetEnabled);
            Assert.Same(vm, widget.DataContext);
            Assert.True(new AppSettingsService().GetDesktopWidgetState().enabled);
        }
        finally
        {
            vm.SetDesktopWidgetEnabled(false, "test");
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public async Task Widget_switch_connects_and_disconnects_through_the_service()
    {
        var vm = await Paid();
        using var desktop = new Desktop(vm);
        try
        {
            var toggle = Named(SwitchOnInSettings(vm), "WidgetToggle");

            Click(toggle);
            await Until(async () => vm.IsConnected && await ServiceConnected());
            Click(toggle);
            await Until(async () => !vm.IsConnected && !await ServiceConnected());
        }
        finally
        {
            vm.SetDesktopWidgetEnabled(false, "test");
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void Widget_open_brings_back_the_hidden_main_window_on_Home_and_its_menu_on_Profile()
    {
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        try
        {
            var widget = SwitchOnInSettings(vm);
            vm.NavigateToCommand.Execute(MainViewModel.PageSupport);
            desktop.Window.Close();

            Click(Named(widget, "WidgetOpen"));
            Dispatcher.UIThread.RunJobs();

            Assert.True(desktop.Window.IsVisible);
            Assert.Equal(MainViewModel.PageHome, vm.CurrentPage);

            desktop.Window.Close();
            widget.FindControl<MenuItem>("MenuOpen")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.True(desktop.Window.IsVisible);
            Assert.Equal(MainViewModel.PageSettings, vm.CurrentPage);
        }
        finally
        {
            vm.SetDesktopWidgetEnabled(false, "test");
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void Widget_remove_closes_it_and_the_next_start_keeps_it_off()
    {
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        var widget = SwitchOnInSettings(vm);

        Click(Named(widget, "WidgetRemove"));
        Dispatcher.UIThread.RunJobs();

        Assert.Null(Open<DesktopWidgetWindow>());
        Assert.False(new MainViewModel(new VpnService()).IsDesktopWidgetEnabled);
    }

    [AvaloniaFact]
    public void Widget_variant_it_shows_is_kept_by_the_next_start()
    {
        new AppSettingsService().SetDesktopWidgetVariant(0);
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        try
        {
            // 0 (none sent yet) shows the first variant the widget has, "8 — Портрет".
            SwitchOnInSettings(vm);

            Assert.Equal(8, new MainViewModel(new VpnService()).DesktopWidgetVariant);
        }
        finally
        {
            vm.SetDesktopWidgetEnabled(false, "test");
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public void Widget_card_sits_the_edge_margin_inside_the_bottom_right_of_the_work_area()
    {
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        try
        {
            var widget = SwitchOnInSettings(vm);
            Dispatcher.UIThread.RunJobs();

            var area = widget.Screens.Primary!.WorkingArea;
            var card = widget.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "Card");
            var corner = widget.Position + PixelPoint.FromPoint(card.TranslatePoint(new Point(card.Bounds.Width, card.Bounds.Height), widget)!.Value, 1);
            Assert.Equal(area.Right - DesktopWidgetPlacement.EdgeMargin, corner.X);
            Assert.Equal(area.Bottom - DesktopWidgetPlacement.EdgeMargin, corner.Y);
        }
        finally
        {
            vm.SetDesktopWidgetEnabled(false, "test");
            Dispatcher.UIThread.RunJobs();
        }
    }

    // ---- Main window and tray ----

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public void Closing_or_minimizing_keeps_the_program_and_the_tray_icon_click_brings_the_window_back(bool minimize)
    {
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        var closed = false;
        desktop.Window.Closed += (_, _) => closed = true;
        vm.NavigateToCommand.Execute(MainViewModel.PageSupport);

        if (minimize) desktop.Window.WindowState = WindowState.Minimized;
        else desktop.Window.Close();
        Assert.False(desktop.Window.IsVisible && desktop.Window.WindowState != WindowState.Minimized);
        Assert.False(closed);

        // The tray raises the App.axaml icon's Clicked.
        var icon = TrayIcon.GetIcons(desktop.App)!.Single(i => i.Menu != null);
        var clicked = (EventHandler?)typeof(TrayIcon).GetField(nameof(TrayIcon.Clicked), BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(icon);
        clicked!.Invoke(icon, EventArgs.Empty);
        Dispatcher.UIThread.RunJobs();

        Assert.True(desktop.Window.IsVisible);
        Assert.Equal(WindowState.Normal, desktop.Window.WindowState);
        Assert.Equal(MainViewModel.PageHome, vm.CurrentPage);
    }

    /// <summary>App's right-click menu (TrayMenuHook.RightClicked → ShowTrayMenu), as App installs it.</summary>
    private static TrayMenuWindow RightClickTray(Desktop desktop)
    {
        desktop.Invoke("InstallTrayMenu");
        Assert.True(TrayMenuHook.RightClicked!(new PixelRect(1800, 1040, 24, 24)));
        Dispatcher.UIThread.RunJobs();
        return Open<TrayMenuWindow>()!;
    }

    [AvaloniaTheory]
    [InlineData("home", MainViewModel.PageHome)]
    [InlineData("support", MainViewModel.PageSupport)]
    [InlineData("profile", MainViewModel.PageSettings)]
    public void Tray_menu_rows_open_their_page_in_the_hidden_main_window(string row, string page)
    {
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        vm.NavigateToCommand.Execute(page == MainViewModel.PageHome ? MainViewModel.PageSupport : MainViewModel.PageHome);
        desktop.Window.Close();
        var menu = RightClickTray(desktop);

        Click(menu.GetVisualDescendants().OfType<Button>().First(b => (string?)b.Tag == row && b.IsEffectivelyVisible));
        Dispatcher.UIThread.RunJobs();

        Assert.False(menu.IsVisible);
        Assert.True(desktop.Window.IsVisible);
        Assert.Equal(page, vm.CurrentPage);
    }

    [AvaloniaTheory]
    [InlineData("Главная", MainViewModel.PageHome)]
    [InlineData("Поддержка", MainViewModel.PageSupport)]
    [InlineData("Профиль", MainViewModel.PageSettings)]
    public void Tray_icon_menu_items_open_their_page_in_the_hidden_main_window(string header, string page)
    {
        var vm = new MainViewModel(new VpnService());
        using var desktop = new Desktop(vm);
        vm.NavigateToCommand.Execute(page == MainViewModel.PageHome ? MainViewModel.PageSupport : MainViewModel.PageHome);
        desktop.Window.Close();
        var menu = TrayIcon.GetIcons(desktop.App)!.Select(i => i.Menu).OfType<NativeMenu>().Single();

        ((INativeMenuItemExporterEventsImplBridge)menu.Items.OfType<NativeMenuItem>().Single(i => i.Header == header)).RaiseClicked();
        Dispatcher.UIThread.RunJobs();

        Assert.True(desktop.Window.IsVisible);
        Assert.Equal(page, vm.CurrentPage);
    }

    [AvaloniaFact]
    public async Task Urgent_info_alert_turns_the_tray_status_icon_red_until_it_is_closed()
    {
        var id = "test-" + Guid.NewGuid().ToString("N");
        await State($$$"""{"info":{"id":"{{{id}}}","type":"alert","title":"Срочно","message":"Проверка значка."}}""", Device);
        try
        {
            var vm = new MainViewModel(new VpnService());
            TrayStatusIcon.Attach(vm, new MainWindow { DataContext = vm });
            var icon = TrayIcon.GetIcons(Application.Current!)!.Single(i => i.Menu == null);
            var normal = icon.Icon;

            await vm.LoadMainDataCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Срочно", icon.ToolTipText);
            Assert.NotSame(normal, icon.Icon);

            vm.CloseInfoAlertDialogCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("VPN выключен", icon.ToolTipText);
            Assert.Same(normal, icon.Icon);
        }
        finally
        {
            await State("""{"info":null}""", Device);
        }
    }

    // ---- Rules ----

    [Theory]
    [InlineData(false, false, false, "VPN выключен", "Нажмите, чтобы включить", true, false)]
    [InlineData(false, true, false, "VPN подключается…", "Подождите пару секунд", false, false)]
    [InlineData(true, false, false, "VPN включён", "", true, true)]
    [InlineData(true, false, true, "VPN отключается…", "Подождите пару секунд", false, false)]
    [InlineData(false, true, true, "VPN отключается…", "Подождите пару секунд", false, false)]
    public void Tray_menu_texts_follow_the_connection_and_disconnecting_wins(bool connected, bool connecting, bool disconnecting,
        string status, string hint, bool canToggle, bool on)
    {
        var vm = new MainViewModel(new VpnService()) { IsConnected = connected, IsConnecting = connecting, IsDisconnecting = disconnecting };
        using var model = new TrayMenuModel(vm);

        Assert.Equal(status, model.StatusLine);
        Assert.Equal(hint, model.HeroSub);
        Assert.Equal(hint.Length > 0, model.HasHeroSub);
        Assert.Equal(canToggle, model.CanToggle);
        Assert.Equal(on, model.IsOn);
    }

    [Fact]
    public void Closed_tray_menu_model_reads_off_and_stops_listening()
    {
        var vm = new MainViewModel(new VpnService()) { IsConnected = true };
        var model = new TrayMenuModel(vm);
        var raised = 0;
        model.PropertyChanged += (_, _) => raised++;

        model.Dispose();
        vm.IsConnected = false;

        Assert.Equal(0, raised);
        Assert.Equal("VPN выключен", model.StatusLine);
        Assert.False(model.CanToggle);
    }

    /// <summary>The widget window (132×190) with its card 14 px inside, a primary and a left monitor.</summary>
    private const int W = 132, H = 190, Inset = 14;
    private static readonly PxRect Primary = new(0, 0, 1920, 1040);
    private static readonly PxRect Left = new(-1280, 100, 1280, 1000);
    private static readonly PxRect[] Monitors = { Primary, Left };

    [Theory]
    [InlineData(null, null, 1790, 852)]       // none saved: the card 12 px inside the primary's bottom-right
    [InlineData(-300, 500, -300, 500)]        // on the left monitor: kept
    [InlineData(1900, 500, 1790, 852)]        // under half on any monitor: back to the corner
    [InlineData(1854, 500, 1802, 500)]        // exactly half on the primary: kept, pulled onto it
    [InlineData(-80, 500, -118, 500)]         // more on the left monitor than on the primary: pulled onto the left one
    public void Widget_starts_at_its_saved_place_only_while_that_is_mostly_on_a_monitor(int? x, int? y, int ex, int ey)
    {
        Assert.Equal((ex, ey), DesktopWidgetPlacement.Initial(x, y, W, H, Inset, Monitors, Primary));
    }

    [Theory]
    [InlineData(20, 500, -2, 500)]            // card 22 px from the left margin line: flush with it
    [InlineData(400, 500, 400, 500)]          // far from every edge: stays
    [InlineData(1850, -40, 1790, -2)]         // past the right and top edges: pulled back flush
    [InlineData(400, 830, 400, 852)]          // 22 px above the bottom margin line: flush with it
    [InlineData(-1270, 980, -1282, 912)]      // mostly on the left monitor: its edges, not the primary's
    public void Dropped_widget_settles_on_the_near_edges_of_the_monitor_it_is_mostly_on(int x, int y, int ex, int ey)
    {
        Assert.Equal((ex, ey), DesktopWidgetPlacement.Snap(x, y, W, H, Inset, Monitors));
    }

    [Fact]
    public void Widget_larger_than_the_work_area_is_pinned_to_its_top_left()
    {
        Assert.Equal((10, 20), DesktopWidgetPlacement.ClampInto(500, 500, 300, 300, new PxRect(10, 20, 200, 100)));
    }
}
