/*
 * Runs the small borderless card window. It picks a data template for the chosen variant, lets the
 * card be dragged, and keeps the window inside a monitor's work area. A drag starts in
 * OnCardPointerPressed, and _dragEndTimer, restarted on every position change, calls FinishDrag;
 * FinishDrag waits for the left button to be released, then snaps and saves the position.
 * _guardTimer starts only after the first placement and drives GuardTick, which hides the window
 * while a fullscreen app is reported and brings it back afterwards or after it was minimized.
 * Screen, scaling and variant changes are posted to the UI thread and end in KeepOnScreen, which
 * re-runs the initial placement. The shared _closing, _placed and _hiddenForFullscreen flags make
 * late callbacks do nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using TalriRia.Services;
using TalriRia.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace TalriRia.Views;

public partial class DesktopWidgetWindow : Window
{
    // Отступ карточки от края окна.
    private const double CardInset = 14;

    /// <summary>
    /// Null when built through the parameterless constructor, so handlers reach it with
    /// null-conditional access.
    /// </summary>
    private readonly MainViewModel? _vm;
    /// <summary>
    /// Drives GuardTick; started in OnOpened after placement and stopped in OnClosed.
    /// </summary>
    private readonly DispatcherTimer _guardTimer;
    /// <summary>
    /// True while a fullscreen app keeps the widget hidden; KeepOnScreen and the minimize-all
    /// restore in GuardTick do nothing while it is set.
    /// </summary>
    private bool _hiddenForFullscreen;
    /// <summary>
    /// Set by the first PlaceInitially, even when no screen was found; SavePosition and
    /// KeepOnScreen wait for it, so nothing is saved or moved before placement.
    /// </summary>
    private bool _placed;
    /// <summary>
    /// Checked by queued posts and timer ticks so they return once closing has begun.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Lets OnOpened subscribe to screen changes and do the first placement once, while the tool
    /// window styles are still reapplied on every call.
    /// </summary>
    private bool _openedOnce;
    /// <summary>
    /// True from the press that starts a move until FinishDrag sees the button released.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Restarted on the press and on each position change during a drag, so it ticks only once the
    /// card has stopped moving for one interval.
    /// </summary>
    private readonly DispatcherTimer _dragEndTimer;
    /// <summary>
    /// Pairs a variant number with its menu item so the menu can tick the current variant when it
    /// opens.
    /// </summary>
    private readonly List<(int Variant, MenuItem Item)> _variantItems = new();

    // ---------------------------------------------------------------------
    // Нативное окно: WS_EX_TOOLWINDOW + WS_EX_NOACTIVATE (окно не попадает
    // в Alt+Tab и не крадёт фокус у главного окна даже клики по нему).
    // ---------------------------------------------------------------------

    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// Cleared in ApplyToolWindowStyles, because this bit would put the window back into Alt+Tab
    /// and the taskbar despite the tool window bit.
    /// </summary>
    private const long WS_EX_APPWINDOW = 0x00040000;
    private const long WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// SW_HIDE hides for fullscreen; SW_SHOWNOACTIVATE shows again without taking focus.
    /// </summary>
    private const int SW_HIDE = 0;
    private const int SW_SHOWNOACTIVATE = 4;
    /// <summary>
    /// Used together only to make a changed extended style take effect without moving, resizing,
    /// reordering or activating the window.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;

    private const int VK_LBUTTON = 0x01;

    /// <summary>
    /// True when the last fullscreen hide went through ShowWindow, so ShowAfterFullscreen undoes it
    /// the same way and not with Avalonia Show().
    /// </summary>
    private bool _hiddenNatively;

    /// <summary>Названия вариантов виджета (ресурсы WidgetV{n}).</summary>
    private static readonly Dictionary<int, string> VariantNames = new()
    {
        [8] = "Портрет",
    };

    /// <summary>
    /// Reads a pointer-sized window value, here the extended style.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(IntPtr hWnd);

    /// <summary>
    /// The high bit of the result is set while the key is down; FinishDrag polls the left button
    /// with it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    public DesktopWidgetWindow() : this(null) { }

    private void OnOpened(object? sender, EventArgs e)
    {
        ApplyToolWindowStyles();
        if (_openedOnce)
        {
            return;
        }

        _openedOnce = true;
        if (Screens is { } screens)
        {
            screens.Changed += OnScreensChanged;
        }

        // Позиционируем после первого layout, когда известны размеры окна, и только тогда показываем его.
        Dispatcher.UIThread.Post(() =>
        {
            // Runs at Loaded priority so Bounds are measured before PlaceInitially converts them
            // to pixels.
            PlaceInitially();
            Opacity = 1;
            // The guard starts only here, after placement, so its first tick sees a placed window.
            _guardTimer.Start();
        }, DispatcherPriority.Loaded);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set before the timers stop, so a tick or post already queued returns early; the
        // unsubscriptions keep the view model and screens from holding the closed window.
        _closing = true;
        _guardTimer.Stop();
        _dragEndTimer.Stop();
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }

        if (Screens is { } screens)
        {
            screens.Changed -= OnScreensChanged;
        }
    }

    /// <summary>Программное закрытие (выключение от внешнего источника).</summary>
    public void CloseWidget()
    {
        // Set before Close() so work triggered by closing, and posts queued meanwhile, already see
        // the window as closing.
        _closing = true;
        Close();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        string? name = e.PropertyName;
        // Only variant and topmost changes matter; PropertyChanged may come from another thread,
        // so the change is posted to the UI thread when CheckAccess is false.
        if (name != nameof(MainViewModel.DesktopWidgetVariant) && name != nameof(MainViewModel.IsDesktopWidgetTopmost))
        {
            return;
        }
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyVmChange(name);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyVmChange(name));
        }
    }

    private void ApplyVmChange(string? name)
    {
        if (_closing)
        {
            return;
        }

        switch (name)
        {
            case nameof(MainViewModel.DesktopWidgetVariant):
                ApplyVariant();
                // Posted at Background so KeepOnScreen runs after the new template has been laid
                // out and Bounds hold the new size.
                Dispatcher.UIThread.Post(KeepOnScreen, DispatcherPriority.Background);
                break;
            case nameof(MainViewModel.IsDesktopWidgetTopmost):
                Topmost = _vm!.IsDesktopWidgetTopmost;
                // Turning topmost off while hidden for fullscreen shows the widget at once, since
                // GuardTick handles fullscreen only when topmost and would not restore it.
                if (!Topmost && _hiddenForFullscreen)
                {
                    _hiddenForFullscreen = false;
                    ShowAfterFullscreen();
                }
                break;
        }
    }

    /// <summary>
    /// Below 80 the title carries the number and the name, or "?" if VariantNames has none; values
    /// of 80 and up must have an entry, because the indexer has no fallback.
    /// </summary>
    private static string VariantTitle(int n) => n < 80
        ? $"Вариант {n}: {(VariantNames.TryGetValue(n, out string? name) ? name : "?")}"
        : $"Вариант {VariantNames[n]}";

    private void ApplyVariant()
    {
        // Without a view model variant 8 is used, which looks up the resource WidgetV8; if that is
        // missing or not an IDataTemplate, the old template stays but the label still changes.
        int variant = _vm?.DesktopWidgetVariant ?? 8;
        if (this.TryFindResource($"WidgetV{variant}", out object? template)
            && template is IDataTemplate dataTemplate)
        {
            Host.ContentTemplate = dataTemplate;
        }

        VariantLabel.Text = VariantTitle(variant);
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move; other presses fall through, for example to the
        // context menu.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // The end of the move is found by the timer, not by this call returning, so the flag and
        // timer are armed before BeginMoveDrag hands the move to the system.
        _dragging = true;
        _dragEndTimer.Stop();
        _dragEndTimer.Start();
        BeginMoveDrag(e);
    }

    private void FinishDrag()
    {
        // Левая кнопка ещё зажата — перетаскивание не закончено.
        if (OperatingSystem.IsWindows() && (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0)
        {
            // Returning without stopping the timer lets it tick again, polling until the button is
            // up.
            return;
        }

        _dragEndTimer.Stop();
        // A tick after close, or with no drag in progress, only stops the timer.
        if (!_dragging || _closing)
        {
            return;
        }

        _dragging = false;
        // Snapping comes before saving so the stored position is the snapped one.
        SnapToEdges();
        SavePosition();
        FileLogger.Instance.LogInfo("DesktopWidget", $"moved to {Position.X},{Position.Y}");
    }

    // 12 и 24 dip, пересчитанные в физические пиксели монитора.
    private (int Snap, int MaxEdge) EdgeParams()
    {
        // Zero or negative scaling counts as 1; at 1.5 the result is (18, 36).
        double scale = DesktopScaling > 0 ? DesktopScaling : 1;
        return ((int)Math.Round(12 * scale), (int)Math.Round(24 * scale));
    }

    private (int W, int H, int Margin) PhysicalSize()
    {
        // Converts window size and card inset with the same scale; a 132x190 window at 1.5 gives
        // (198, 285, 21).
        double scale = DesktopScaling > 0 ? DesktopScaling : 1;
        return ((int)Math.Round(Bounds.Width * scale), (int)Math.Round(Bounds.Height * scale),
                (int)Math.Round(CardInset * scale));
    }

    /// <summary>
    /// Work areas of every monitor in physical pixels, or an empty list when Screens is null.
    /// </summary>
    private List<PxRect> WorkAreas() =>
        Screens?.All.Select(sc => new PxRect(sc.WorkingArea.X, sc.WorkingArea.Y,
            sc.WorkingArea.Width, sc.WorkingArea.Height)).ToList() ?? new List<PxRect>();

    private void PlaceInitially()
    {
        var screens = WorkAreas();
        // Falls back to the first screen when there is no primary.
        PixelRect? primary = Screens?.Primary?.WorkingArea ?? Screens?.All.FirstOrDefault()?.WorkingArea;
        // With no work area the window stays where it is, but _placed is still set so saving and
        // later re-placing are not blocked.
        if (primary is not { } wa || screens.Count == 0)
        {
            _placed = true;
            return;
        }

        (int w, int h, int margin) = PhysicalSize();
        (int? sx, int? sy) = _vm?.GetDesktopWidgetPosition() ?? (null, null);
        (int x, int y) = DesktopWidgetPlacement.Initial(sx, sy, w, h, margin, screens,
            new PxRect(wa.X, wa.Y, wa.Width, wa.Height), EdgeParams().Snap);

        Position = new PixelPoint(x, y);
        _placed = true;
        FileLogger.Instance.LogInfo("DesktopWidget",
            $"placed at {x},{y} size={w}x{h} inset={margin} saved={sx},{sy} primary={wa} screens={screens.Count} " +
            $"scaling={DesktopScaling:F2} topmost={Topmost} actual={Position.X},{Position.Y}");
    }

    private void SnapToEdges()
    {
        (int w, int h, int margin) = PhysicalSize();
        (int snap, int maxEdge) = EdgeParams();
        (int x, int y) = DesktopWidgetPlacement.Snap(Position.X, Position.Y, w, h, margin, WorkAreas(), snap, maxEdge);
        // Position is assigned only when Snap returns a different point, to avoid a needless move.
        if (x != Position.X || y != Position.Y)
        {
            Position = new PixelPoint(x, y);
        }
    }

    /// <summary>Вернуть на экран после смены разрешения/отключения монитора.</summary>
    private void KeepOnScreen()
    {
        // The guard calls this again after showing, so skipping while hidden for fullscreen loses
        // nothing.
        if (_closing || !_placed || _hiddenForFullscreen || !IsVisible)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            IntPtr handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (handle != IntPtr.Zero && IsIconic(handle))
            {
                return; // свёрнуто «Свернуть все окна»: восстановит guard, не двигаем
            }
        }

        // Places from the saved position, not the current one; after a drag the two match, because
        // FinishDrag saves the snapped spot.
        PlaceInitially();
    }

    private void OnScreensChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(KeepOnScreen, DispatcherPriority.Background);

    private void SavePosition()
    {
        if (!_placed || _vm == null)
        {
            return;
        }

        // Stores physical pixel coordinates, the same unit PlaceInitially reads back.
        _vm.SaveDesktopWidgetPosition(Position.X, Position.Y);
    }

    private void GuardTick()
    {
        if (_closing || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Fullscreen hiding runs only when topmost; the minimize-all restore below runs
            // whenever the widget is not hidden for fullscreen.
            if (Topmost)
            {
                // Пока пользователь занят полноэкранным приложением, виджет
                // скрываем, при выходе из фуллскрина возвращаем.
                bool busy = WindowsNotificationService.IsUserBusy();
                // The IsVisible check keeps a widget that is already hidden from being flagged and
                // later shown by the guard.
                if (busy && !_hiddenForFullscreen && IsVisible)
                {
                    _hiddenForFullscreen = true;
                    HideForFullscreen();
                    FileLogger.Instance.LogInfo("DesktopWidget", "hidden: fullscreen app");
                    return;
                }
                if (!busy && _hiddenForFullscreen)
                {
                    // The flag is cleared before KeepOnScreen, which would otherwise return;
                    // screens may have changed while the widget was hidden.
                    _hiddenForFullscreen = false;
                    ShowAfterFullscreen();
                    KeepOnScreen();
                    FileLogger.Instance.LogInfo("DesktopWidget", "shown again: fullscreen app left");
                    return;
                }
            }

            if (_hiddenForFullscreen)
            {
                return;
            }
            IntPtr handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Окно, свёрнутое «Свернуть все окна», показываем снова без активации.
            if (IsIconic(handle))
            {
                ShowWindow(handle, SW_SHOWNOACTIVATE);
                FileLogger.Instance.LogInfo("DesktopWidget", "restored after minimize-all");
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged; the timer keeps running and the next tick tries again.
            FileLogger.Instance.LogWarning("DesktopWidget", "guard tick failed: " + ex.Message);
        }
    }

    // Скрытие на время полноэкранного приложения: нативно, если есть окно, иначе через Avalonia.
    private void HideForFullscreen()
    {
        IntPtr handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (handle != IntPtr.Zero)
        {
            ShowWindow(handle, SW_HIDE);
            // Records which path hid the window, as ShowAfterFullscreen must undo it the same way.
            _hiddenNatively = true;
        }
        else
        {
            Hide();
        }
    }

    private void ShowAfterFullscreen()
    {
        IntPtr handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        // If the flag is set but the handle is gone, the Avalonia Show() branch runs instead.
        if (_hiddenNatively && handle != IntPtr.Zero)
        {
            // Скрыто через ShowWindow: возвращаем нативно.
            _hiddenNatively = false;
            ShowWindow(handle, SW_SHOWNOACTIVATE);
        }
        else
        {
            // Скрыто через Avalonia Hide(): показываем снова.
            _hiddenNatively = false;
            Show();
            // Reapplies the tool window styles after Show(), as OnOpened does, so the widget stays
            // out of Alt+Tab.
            ApplyToolWindowStyles();
        }
    }

    private void ApplyToolWindowStyles()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            IntPtr hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            long current = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            // Adds the tool window and no-activate bits and removes the app window bit; a style of
            // only 0x00040000 becomes 0x08000080.
            long desired = (current | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE) & ~WS_EX_APPWINDOW;
            // Writes only on a change, so repeated calls leave the window untouched.
            if (desired != current)
            {
                SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(desired));
                // SWP_FRAMECHANGED makes Windows apply the new extended style; the other flags
                // keep position, size, z-order and focus.
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogWarning("DesktopWidget", "tool window styles failed: " + ex.Message);
        }
    }

    private void OnGuardTimerTick(object? sender, EventArgs e)
    {
        GuardTick();
    }

    private void OnDragEndTimerTick(object? sender, EventArgs e)
    {
        FinishDrag();
    }

    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        if (_dragging)
        {
            _dragEndTimer.Stop();
            _dragEndTimer.Start();
        }
    }

    private void OnMenuHideClick(object? sender, RoutedEventArgs e)
    {
        // Only asks the view model to turn the widget off; this handler does not close the window.
        _vm?.SetDesktopWidgetEnabled(false, "widget_menu");
    }

    private void OnMenuTopmostClick(object? sender, RoutedEventArgs e)
    {
        // Flips the stored setting; Topmost itself follows through the change notification handled
        // in ApplyVmChange.
        _vm?.SetDesktopWidgetTopmost(!_vm.IsDesktopWidgetTopmost);
    }

    private void OnWidgetMenuOpening(object? sender, CancelEventArgs e)
    {
        // Check marks are synced each time the menu opens; without a view model topmost shows
        // checked and no variant is checked.
        MenuTopmost.IsChecked = _vm?.IsDesktopWidgetTopmost ?? true;
        foreach (var (variant, item) in _variantItems)
        {
            item.IsChecked = _vm?.DesktopWidgetVariant == variant;
        }
    }

    private void OnScalingChanged(object? sender, EventArgs e)
    {
        // A scaling change alters the window's pixel size, so placement is redone on the UI
        // thread.
        Dispatcher.UIThread.Post(KeepOnScreen, DispatcherPriority.Background);
    }
}
