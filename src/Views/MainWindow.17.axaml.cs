/*
 * Locks a Win32 window to a fixed aspect ratio and size range, and handles its overlay clicks,
 * bottom-sheet drag gestures and a lazily created web modal. A native window-procedure hook
 * records the painted client size and fills the newly exposed strips during a resize. It also
 * feeds the minimum and maximum sizes into min/max tracking requests and rewrites the sizing
 * rectangle during a drag, then snaps the size again once the drag ends. ApplyWindowSizing sets
 * MinWidth/MaxWidth/MinHeight/MaxHeight, which ApplyTrackSizeLimits later reads. The sheet drag
 * handlers share the _sheet* fields: a press arms the drag, moves track it, and a release or lost
 * capture ends it.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalriRia.ViewModels;
using TalriRia.Services;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Window-procedure hook. Each case sets handled and returns a value only when it fully answers
    /// the message; otherwise it returns zero with handled untouched, so default processing still
    /// runs.
    /// </summary>
    private nint AspectRatioWndProcHook(nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            // Records the client size at paint time so a later background erase knows which area
            // already holds rendered content.
            case 0x000F: 
                if (GetClientRect(hWnd, out var cr))
                {
                    _paintedW = cr.Right - cr.Left;
                    _paintedH = cr.Bottom - cr.Top;
                }
                break;

            // With a non-zero corner style the erase is reported as done without drawing.
            // Otherwise only the strips beyond the last painted size are filled: painted 400x700
            // and now 420x700 fills x 400..420 over the full height.
            case 0x0014: 
                if (_cornerStyle != 0)
                {
                    handled = true;
                    return (nint)1;
                }
                if (_bgBrush != nint.Zero && GetClientRect(hWnd, out var fr))
                {
                    int w = fr.Right - fr.Left, h = fr.Bottom - fr.Top;
                    if (w > _paintedW)
                    {
                        var strip = new RECT { Left = _paintedW, Top = 0, Right = w, Bottom = h };
                        FillRect(wParam, ref strip, _bgBrush);
                    }
                    if (h > _paintedH)
                    {
                        var strip = new RECT { Left = 0, Top = _paintedH, Right = w, Bottom = h };
                        FillRect(wParam, ref strip, _bgBrush);
                    }
                    handled = true;
                    return (nint)1;
                }
                break;

            case 0x0024: // WM_GETMINMAXINFO
                {
                    // Returns zero with handled set only when the min/max structure was actually
                    // rewritten; on failure default processing fills it.
                    if (ApplyTrackSizeLimits(hWnd, lParam))
                    {
                        handled = true;
                        return nint.Zero;
                    }
                    break;
                }

            // Clears the remembered edge at the start of a move/size loop, so a plain move never
            // triggers the end-of-loop snap.
            case 0x0231: 
                _sizingEdge = 0;
                break;

            case 0x0214: // WM_SIZING
                // wParam is the dragged edge (1..8), kept so the end-of-loop case knows which
                // dimension led; rewriting is skipped while maximized or minimized.
                _sizingEdge = (int)wParam;
                if (WindowState == WindowState.Normal && ConstrainSizingRect(_sizingEdge, lParam))
                {
                    handled = true;
                    return (nint)1;
                }
                break;

            case 0x0232: 
                // Reads and then clears the edge so the snap runs once per sizing loop.
                int edge = _sizingEdge;
                _sizingEdge = 0;
                if (edge != 0 && WindowState == WindowState.Normal)
                {
                    // Edges 3 and 6 are treated as height-led: the width is derived from the new
                    // height, not the other way round.
                    bool heightLeads = edge == 3 || edge == 6; 
                    // Posted so it runs after the native loop has returned and Avalonia's
                    // ClientSize reflects the final size.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        var clientW = ClientSize.Width;
                        var clientH = ClientSize.Height;
                        if (clientW <= 0 || clientH <= 0) return;
                        var (tw, th) = SnapToAspect(heightLeads ? WidthForHeight(clientH) : clientW);
                        // A tolerance of 1 DIP avoids setting Width/Height again for rounding
                        // noise, which would restart layout for no visible change.
                        if (Math.Abs(clientW - tw) > 1) ((Avalonia.Layout.Layoutable)this).Width = tw;
                        if (Math.Abs(clientH - th) > 1) ((Avalonia.Layout.Layoutable)this).Height = th;
                    });
                }
                break;
        }

        return nint.Zero;
    }

    /// <summary>
    /// Rewrites the min/max tracking structure at lParam in physical pixels. It returns false when
    /// no minimum is set yet or marshalling throws.
    /// </summary>
    private bool ApplyTrackSizeLimits(nint hWnd, nint lParam)
    {
        try
        {
            if (MinWidth <= 0 || MinHeight <= 0) return false;
            // RenderScaling converts DIPs to pixels; a non-positive value falls back to 1 so the
            // limits are never zeroed.
            double s = RenderScaling > 0 ? RenderScaling : 1.0;
            int borderW = 0, borderH = 0;
            // The window-minus-client difference adds the frame size, since tracking sizes cover
            // the whole window. Example: MinWidth 360 at scale 1.25 with a 16 px frame gives 450 +
            // 16 = 466.
            if (GetWindowRect(hWnd, out var wr) && GetClientRect(hWnd, out var cr))
            {
                borderW = Math.Max(0, (wr.Right - wr.Left) - (cr.Right - cr.Left));
                borderH = Math.Max(0, (wr.Bottom - wr.Top) - (cr.Bottom - cr.Top));
            }
            var mmi = System.Runtime.InteropServices.Marshal.PtrToStructure<MINMAXINFO>(lParam);
            mmi.ptMinTrackSize.X = (int)Math.Round(MinWidth * s) + borderW;
            mmi.ptMinTrackSize.Y = (int)Math.Round(MinHeight * s) + borderH;
            // The maximum is only written for a finite positive MaxWidth/MaxHeight; otherwise the
            // system default stays.
            if (!double.IsInfinity(MaxWidth) && MaxWidth > 0)
                mmi.ptMaxTrackSize.X = (int)Math.Round(MaxWidth * s) + borderW;
            if (!double.IsInfinity(MaxHeight) && MaxHeight > 0)
                mmi.ptMaxTrackSize.Y = (int)Math.Round(MaxHeight * s) + borderH;
            System.Runtime.InteropServices.Marshal.StructureToPtr(mmi, lParam, false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Rewrites the proposed drag rectangle so its client area matches the aspect ratio. Returns
    /// true only when the rectangle changed.
    /// </summary>
    private bool ConstrainSizingRect(int edge, nint lParam)
    {
        try
        {
            if (edge < 1 || edge > 8) return false;

            var r = System.Runtime.InteropServices.Marshal.PtrToStructure<RECT>(lParam);
            double s = RenderScaling > 0 ? RenderScaling : 1.0;
            // Frame thickness in DIPs is FrameSize minus ClientSize, using zero when FrameSize is
            // null or smaller.
            double frameX = (FrameSize?.Width ?? ClientSize.Width) - ClientSize.Width;
            double frameY = (FrameSize?.Height ?? ClientSize.Height) - ClientSize.Height;
            if (frameX < 0) frameX = 0;
            if (frameY < 0) frameY = 0;
            // Example: a 900 px wide rectangle at scale 1.5 with a 16 DIP frame gives a client
            // width of 600 - 16 = 584 DIPs.
            double clientW = (r.Right - r.Left) / s - frameX;
            double clientH = (r.Bottom - r.Top) / s - frameY;

            bool heightLeads = edge == 3 || edge == 6; 
            var (tw, th) = SnapToAspect(heightLeads ? WidthForHeight(clientH) : clientW);
            int wantW = (int)Math.Round((tw + frameX) * s);
            int wantH = (int)Math.Round((th + frameY) * s);
            // Returns false when the snapped size already equals the proposal, so the rectangle is
            // not written back needlessly.
            if (wantW == r.Right - r.Left && wantH == r.Bottom - r.Top) return false;

            // The side under the cursor moves and the opposite side stays anchored: edges 1, 4 and
            // 7 recompute Left from Right, and edges 3, 4 and 5 recompute Top from Bottom.
            bool movesLeft = edge == 1 || edge == 4 || edge == 7;
            bool movesUp = edge == 3 || edge == 4 || edge == 5;
            if (movesLeft) r.Left = r.Right - wantW;
            else r.Right = r.Left + wantW;
            if (movesUp) r.Top = r.Bottom - wantH;
            else r.Bottom = r.Top + wantH;
            System.Runtime.InteropServices.Marshal.StructureToPtr(r, lParam, false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Derives the size limits and target size from the screen's working area. Only an
    /// authoritative call looks up the window's own screen and may recenter the window; otherwise
    /// the primary or first screen is used.
    /// </summary>
    private void ApplyWindowSizing(bool authoritative)
    {
        Avalonia.Platform.Screen? screen;
        try
        {
            screen = (authoritative ? Screens.ScreenFromWindow(this) : null)
                ?? Screens.Primary ?? (Screens.All.Count > 0 ? Screens.All[0] : null);
            if (screen == null || screen.Scaling <= 0)
            {
                LogScreen($"ApplyWindowSizing(auth={authoritative}): screen unavailable, skipped");
                return;
            }
        }
        catch { return; }

        // WorkingArea is in pixels; dividing by Scaling gives DIPs, the unit Width/Height use.
        double workW = screen.WorkingArea.Width / screen.Scaling;
        double workH = screen.WorkingArea.Height / screen.Scaling;

        double ratioFit = WidthForHeight(workH * 0.90);       
        double viewportFit = WidthForHeight(workH * 0.80);   
        // The minimum width is the smaller of the default width and the widths whose heights fill
        // 90% and 80% of the working height, but never below FloorWindowWidth.
        double eff = Math.Max(FloorWindowWidth, Math.Min(DefaultWindowWidth, Math.Min(ratioFit, viewportFit)));
        MinWidth = Math.Round(eff);
        MinHeight = Math.Round(HeightForWidth(eff));
        _ = MinHeight;

        // The maximum width is capped by CeilWindowWidth, the 90% height fit, AbsMaxWidth and 90%
        // of the working width, and is never below the minimum. The height follows from the ratio.
        double maxW = Math.Max(eff, Math.Min(CeilWindowWidth,
            Math.Min(ratioFit, Math.Min(AbsMaxWidth, workW * 0.90))));
        double maxH = HeightForWidth(maxW);
        MaxWidth = Math.Round(maxW);
        MaxHeight = Math.Round(maxH);

        double? savedW = null;
        try
        {
            var size = _appSettings.GetWindowSize();
            // A saved width is used only inside [FloorWindowWidth, AbsMaxWidth]. A saved width of
            // 353 or less is dropped when the minimum was pushed below the default, so the
            // computed minimum wins.
            if (size != null && size.Value.width >= FloorWindowWidth && size.Value.width <= AbsMaxWidth)
                savedW = size.Value.width;
            if (savedW.HasValue && savedW.Value <= 353 && eff < DefaultWindowWidth)
                savedW = null;
        }
        catch { }
        // The saved width is capped at the current maximum before snapping, so a size saved on a
        // larger screen still fits.
        double targetW, targetH;
        if (savedW.HasValue)
        {
            (targetW, targetH) = SnapToAspect(Math.Min(savedW.Value, maxW));
        }
        else
        {
            (targetW, targetH) = SnapToAspect(eff);
        }
        // The change is measured before assigning, because recentering below is only wanted when
        // the size really moved by more than 1 DIP.
        bool sizeChanged = Math.Abs(Width - targetW) > 1 || Math.Abs(Height - targetH) > 1;
        Width = targetW;
        Height = targetH;

        if (authoritative && sizeChanged && WindowState == WindowState.Normal)
        {
            try
            {
                var curScreen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
                if (curScreen != null)
                {
                    var wa = curScreen.WorkingArea;
                    // Centering mixes pixel working-area coordinates with the target size
                    // converted to pixels by the screen scaling.
                    Position = new Avalonia.PixelPoint(
                        wa.X + (int)((wa.Width - targetW * curScreen.Scaling) / 2),
                        wa.Y + (int)((wa.Height - targetH * curScreen.Scaling) / 2));
                }
            }
            catch { }
        }

        LogScreen($"Portrait window size: {targetW}x{targetH} max={maxW:F0}x{maxH:F0} " +
                  $"(workarea {workW:F0}x{workH:F0}, auth={authoritative})");
    }

    /// <summary>
    /// Saves the size only after 500 ms with no further resize. Each call disposes the pending
    /// timer and starts a new one-shot timer.
    /// </summary>
    private void DebounceSaveWindowSize()
    {
        if (WindowState != WindowState.Normal || Width <= 0 || Height <= 0) return;

        _resizeSaveTimer?.Stop();
        _resizeSaveTimer?.Dispose();
        _resizeSaveTimer = new System.Timers.Timer(500);
        _resizeSaveTimer.AutoReset = false;
        // Elapsed fires on a pool thread, so the save is posted to the UI thread, where the state
        // and size are checked again.
        _resizeSaveTimer.Elapsed += (s, e) =>
        {
            try
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (WindowState == WindowState.Normal && Width > 0 && Height > 0)
                    {
                        _appSettings.SaveWindowSize(Width, Height);
                    }
                });
            }
            catch { }
        };
        _resizeSaveTimer.Start();
    }

    /// <summary>
    /// When a maximized window does not fill the working area (more than 50 short or offset), it is
    /// restored, placed over the working area and maximized again. _isFixingMaximize blocks
    /// re-entry from the state changes this causes.
    /// </summary>
    private void FixMaximizedBounds()
    {
            if (_isFixingMaximize) return;

            if (WindowState != WindowState.Maximized) return;

            try
            {
                var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
                if (screen == null) return;

                var workArea = screen.WorkingArea;
                var scaling = screen.Scaling;

                // Converts the pixel working area to DIPs for the size comparisons. Position is
                // compared in pixels against workArea.X/Y.
                int correctX = (int)(workArea.X / scaling);
                int correctY = (int)(workArea.Y / scaling);
                int correctW = (int)(workArea.Width / scaling);
                int correctH = (int)(workArea.Height / scaling);

                if (Width < correctW - 50 || Height < correctH - 50 ||
                    Position.X > workArea.X + 50 || Position.Y > workArea.Y + 50)
                {
                    FileLogger.Instance.LogWarning("MainWindow", 
                        $"FixMaximizedBounds: correcting! Window={Width}x{Height} at {Position}, WorkArea={correctW}x{correctH} at ({correctX},{correctY})");
                    
                    _isFixingMaximize = true; 
                    try
                    {
                        WindowState = WindowState.Normal;
                        Position = new Avalonia.PixelPoint(workArea.X, workArea.Y);
                        Width = correctW;
                        Height = correctH;
                        WindowState = WindowState.Maximized;
                    }
                    finally
                    {
                        _isFixingMaximize = false;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("MainWindow", "FixMaximizedBounds failed: " + ex.Message, null);
            }
    }
    private void OnChangeServerClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ChangeServerCommand.Execute(null);
        }
    }

    /// <summary>
    /// Cancels only the topmost visible of three dialogs, checked in this order: confirm, exit,
    /// then update.
    /// </summary>
    private void OnOverlayClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            if (vm.IsConfirmDialogVisible)
            {
                vm.CancelConfirmDialogCommand.Execute(null);
            }
            else if (vm.IsExitDialogVisible)
            {
                vm.CancelExitCommand.Execute(null);
            }
            else if (vm.IsUpdateCloseVisible)
            {
                vm.CancelUpdateDialogCommand.Execute(null);
            }
        }
    }

    private void OnSmartModeOverlayClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CloseSmartModeDialogCommand.Execute(null);
        }
    }

    /// <summary>
    /// Marks presses inside a dialog handled so they do not bubble to the overlay and close it.
    /// </summary>
    private void OnDialogClick(object sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Closes one dialog per press, checked in this order: confirm, exit, error, smart mode.
    /// </summary>
    private void OnScrimClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        if (vm.IsConfirmDialogVisible) { vm.CancelConfirmDialogCommand.Execute(null); return; }
        if (vm.IsExitDialogVisible) { vm.CancelExitCommand.Execute(null); return; }
        if (vm.IsErrorDialogVisible) { vm.CloseErrorDialogCommand.Execute(null); return; }
        if (vm.IsSmartModeDialogVisible) { vm.CloseSmartModeDialogCommand.Execute(null); return; }
    }

    private void OnSheetScrimClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.IsSheetOpen)
            vm.CloseSheetCommand.Execute(null);
    }

    /// <summary>
    /// Arms a possible sheet drag on left press without starting it. The dragging state begins only
    /// in OnSheetCardPointerMoved once the threshold is passed.
    /// </summary>
    private void OnSheetCardPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (sender is not Border card) return;
        if (card.Parent is not Avalonia.Visual host) return;
        if (DataContext is not MainViewModel vm || !vm.IsSheetOpen) return;

        var point = e.GetCurrentPoint(card);
        if (!point.Properties.IsLeftButtonPressed) return;

        // The host's vertical scale to window coordinates turns window-space deltas back into
        // sheet units; a null or near-zero scale becomes 1.
        _sheetScale = host.TransformToVisual(this)?.M22 is > 0.01 and var s ? s : 1;
        _sheetDragStart = e.GetPosition(this);
        _sheetDragging = false;
        _sheetDragDy = 0;
        _sheetVelocity = 0;
        _sheetBaseHeight = vm.SheetCanvasHeight;
        _sheetExpandable = vm.IsSheetExpandable;
        _sheetLastMoveTs = e.Timestamp;
        _sheetLastMoveY = 0;
    }

    private void OnSheetCardPointerMoved(object? sender, PointerEventArgs e)
    {
        // A null _sheetDragStart means no press is armed, so moves are ignored.
        if (_sheetDragStart is not { } start) return;
        if (sender is not Border card) return;
        if (card.Parent is not Avalonia.Layout.Layoutable host) return;

        var pos = e.GetPosition(this);
        double dy = (pos.Y - start.Y) / _sheetScale;  
        double dx = (pos.X - start.X) / _sheetScale;

        if (!_sheetDragging)
        {
            // The drag starts only after 6 units of vertical movement that outweighs the
            // horizontal. Upward drags start only on an expandable sheet.
            if (Math.Abs(dy) < 6 || Math.Abs(dx) > Math.Abs(dy))
                return;
            
            if (dy < 0 && !_sheetExpandable) return;
            
            _sheetDragging = true;
            // Card and host transitions are removed while dragging so they follow the finger
            // without animating. The card's transitions are kept to restore later.
            _sheetCardTransitions = card.Transitions;
            card.Transitions = null;
            host.Transitions = null;
            e.Pointer.Capture(card);
        }

        // Velocity is dy change per timestamp unit, skipped when the timestamp has not advanced to
        // avoid dividing by zero.
        if (e.Timestamp > _sheetLastMoveTs)
            _sheetVelocity = (dy - _sheetLastMoveY) / (double)(e.Timestamp - _sheetLastMoveTs);
        _sheetLastMoveTs = e.Timestamp;
        _sheetLastMoveY = dy;

        _sheetDragDy = dy;

        // An expandable sheet's host height follows the drag within 434..596. Only the part below
        // 434 slides the card down. A fixed sheet slides by any downward dy.
        double newHeight = _sheetBaseHeight - dy;
        double slide = 0;
        if (_sheetExpandable)
        {
            double clamped = Math.Clamp(newHeight, 434, 596);
            host.SetCurrentValue(Avalonia.Layout.Layoutable.HeightProperty, clamped);
            slide = Math.Max(0, 434 - newHeight);
        }
        else
        {
            slide = Math.Max(0, dy);
        }
        card.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse(
            $"translateY({slide.ToString(System.Globalization.CultureInfo.InvariantCulture)}px)");
        e.Handled = true;
    }

    private void OnSheetCardPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_sheetDragging)
            e.Handled = true;
        // Release and lost capture share EndSheetDrag; the first call clears the state, so the
        // second does nothing.
        EndSheetDrag(sender as Border, e.Pointer);
    }

    private void OnSheetCardPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        EndSheetDrag(sender as Border, null);
    }

    /// <summary>
    /// Decides dismiss, expand or collapse from the final distance and velocity, then restores the
    /// card and animates the host to the view model's height.
    /// </summary>
    private void EndSheetDrag(Border? card, IPointer? pointer)
    {
        bool wasDragging = _sheetDragging;
        _sheetDragStart = null;
        _sheetDragging = false;
        if (!wasDragging || card == null) return;

        pointer?.Capture(null);

        if (DataContext is not MainViewModel vm) return;

        double dy = _sheetDragDy;
        double velocity = _sheetVelocity;
        bool expanded = _sheetExpandable && _sheetBaseHeight > 434;

        // Only movement below the collapsed height counts toward dismissal. Example: base 596, dy
        // 200 gives 200 - (596 - 434) = 38.
        double downward = Math.Max(0, dy - (_sheetBaseHeight - 434));
        // A fast flick dismisses a collapsed sheet, but an expanded one only once it has also
        // passed below the collapsed height.
        bool dismiss = downward > SheetDismissDistance
            || (velocity > SheetDismissVelocity && (!expanded || downward > 0));

        bool? snapExpand = null;
        if (!dismiss && _sheetExpandable)
        {
            // An expanded sheet stays expanded unless dragged down past the snap distance or
            // flicked down; a collapsed one expands when dragged up past it or flicked up faster
            // than 0.4.
            snapExpand = expanded
                ? !(dy > SheetSnapDistance || velocity > SheetSnapVelocity)
                : (dy < -SheetSnapDistance || velocity < -0.4);
        }

        var host = _sheetExpandable ? card.Parent as Avalonia.Layout.Layoutable : null;
        if (host != null)
        {

            // A 350 ms height transition animates the snap; it is removed after 400 ms so later
            // height changes stay instant.
            host.Transitions = new()
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Avalonia.Layout.Layoutable.HeightProperty,
                    Duration = TimeSpan.FromMilliseconds(350),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            };
            
            Avalonia.Threading.DispatcherTimer.RunOnce(() => host.Transitions = null,
                TimeSpan.FromMilliseconds(400));
        }

        if (dismiss && vm.IsSheetOpen)
        {
            vm.IsSheetExpanded = false;
            vm.CloseSheetCommand.Execute(null);
        }
        else if (_sheetExpandable)
        {
            vm.IsSheetExpanded = snapExpand ?? false;
        }

        card.Transitions = _sheetCardTransitions;
        _sheetCardTransitions = null;
        card.ClearValue(Avalonia.Visual.RenderTransformProperty);
        // Setting the host height to the view model's height after the view model update starts
        // the height transition toward the chosen state.
        host?.SetCurrentValue(Avalonia.Layout.Layoutable.HeightProperty, vm.SheetCanvasHeight);
    }

    private void OnInfoAlertOverlayClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.IsInfoAlertDialogVisible)
        {
            vm.CloseInfoAlertDialogCommand.Execute(null);
        }
    }

    private void OnConsentOverlayClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CloseRecurringConsentCommand.Execute(null);
        }
    }

    private void OnUnsubscribeOverlayClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.CloseUnsubscribeDialogCommand.Execute(null);
        }
    }

    private void OnFaqOverlayClick(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.IsFaqAnswerDialogVisible)
        {
            vm.CloseFaqAnswerDialogCommand.Execute(null);
        }
    }

    /// <summary>
    /// Moves the PropertyChanged subscription to the new view model, unsubscribing the old one
    /// first so no handler runs for a stale view model.
    /// </summary>
    private void OnRootDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_modalSubscribedVm != null)
        {
            _modalSubscribedVm.PropertyChanged -= OnModalVmPropertyChanged;
            _modalSubscribedVm = null;
        }
        if (DataContext is MainViewModel vm)
        {
            _modalSubscribedVm = vm;
            vm.PropertyChanged += OnModalVmPropertyChanged;
        }
    }

    private void OnModalVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsWebModalVisible")
        {
            if (DataContext is not MainViewModel vm) return;
            var host = this.FindControl<ContentControl>("WebModalHost");
            if (host == null) return;

            if (vm.IsWebModalVisible)
            {
                // The web view is created after a 320 ms delay. The callback checks again that the
                // modal is still visible and the host still empty, so a quick close or a repeated
                // notification creates nothing.
                Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                {
                    if (DataContext is not MainViewModel cur || !cur.IsWebModalVisible) return;
                    if (host.Content != null) return;
                    try
                    {
                        var wv = new Controls.WebViewControl { Url = cur.WebModalUrl };
                        // A load failure or a construction exception hands off to the view model's
                        // browser fallback; the failure event is marshalled to the UI thread.
                        wv.LoadingFailed += (_, _) =>
                        {
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => cur.WebModalFallbackToBrowser());
                        };
                        host.Content = wv;
                    }
                    catch
                    {
                        cur.WebModalFallbackToBrowser();
                    }
                }, System.TimeSpan.FromMilliseconds(320));
            }
            else
            {
                // Clearing the host content drops the web view, so the next opening builds a fresh
                // one.
                host.Content = null;
            }
        }

        if (e.PropertyName == "SheetKind")
        {
            if (DataContext is MainViewModel vm && vm.IsSheetFaq)
            {
                var scroll = this.FindControl<ScrollViewer>("FaqAnswerScroll");
                if (scroll != null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        scroll.Offset = new Avalonia.Vector(0, 0), Avalonia.Threading.DispatcherPriority.Background);
            }
        }

        if (e.PropertyName == "CurrentPage")
        {
            _scrollTopSv = null;
            var csv = this.FindControl<ScrollViewer>("ContentScroll");
            if (csv != null)
            {
                // The offset is reset right away and again at Background priority, which runs
                // after layout, so content sized for the new page does not keep an old offset.
                csv.Offset = new Avalonia.Vector(0, 0);
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => csv.Offset = new Avalonia.Vector(0, 0),
                    Avalonia.Threading.DispatcherPriority.Background);
            }
        }
    }

    private void UpdateContentBottomFade()
    {
        var sv = this.FindControl<ScrollViewer>("ContentScroll");
        var fade = this.FindControl<Border>("ContentBottomFade");
        if (sv == null || fade == null) return;
        // The fade shows while more than 1 unit of content remains below the viewport; the
        // tolerance hides it at the end despite fractional offsets.
        bool canScroll = sv.Offset.Y + sv.Viewport.Height < sv.Extent.Height - 1;
        fade.Opacity = canScroll ? 1 : 0;
    }

}
