/*
 * Code-behind for the main window that turns raw pointer and key input into MainViewModel commands
 * and drives a few frame animations of its own. A bottom sheet follows a vertical drag and, on
 * release, closes, expands, collapses or springs back, judged by distance and speed. Overlay taps
 * and Escape/Enter close dialogs in a fixed priority order. Watching the view model's
 * PropertyChanged creates or drops the web modal and resets scroll offsets when the page or sheet
 * changes. The tab bar picks pages by pointer position and magnifies icons near the indicator pill
 * through a RequestAnimationFrame loop that eases toward a target.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using TalriRia.Controls;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using Microsoft.Win32;
using TalriRia.ViewModels;
using Process = System.Diagnostics.Process;

namespace TalriRia.Views;

public partial class MainWindow : Window
{
    // Тап по затемнению закрывает шит.
    private void OnSheetScrimClick(object? sender, PointerPressedEventArgs e)
    {
        // The IsSheetOpen check keeps a tap that lands while the sheet is already closing from
        // running the close command a second time.
        if (DataContext is MainViewModel vm && vm.IsSheetOpen)
            vm.CloseSheetCommand.Execute(null);
    }

    // Перетаскивание карточки шита: тянуть вниз — закрыть. Карточка следует за пальцем,
    // отпускание за рубежом или резким толчком закрывает; иначе возвращается плавной
    // анимацией. Для expandable-шитов тяга вверх раскрывает лист.
    private void OnSheetCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The card's parent is the host whose render transform gives the scale below, and whose
        // height changes on expandable sheets.
        if (sender is not Border card || card.Parent is not Visual host) return;
        if (DataContext is not MainViewModel vm || !vm.IsSheetOpen) return;
        var pt = e.GetCurrentPoint(card);
        if (!pt.Properties.IsLeftButtonPressed) return;

        // Масштаб карточки относительно окна: путь пальца делится на него, иначе карточка
        // уезжала бы дальше пальца.
        _sheetScale = (host.TransformToVisual(this)?.M22 is > 0.01 and var s ? (double?)s : null) ?? 1;
        // Pressing only records the starting state. The drag itself starts in PointerMoved once
        // the gesture passes the threshold, so a plain tap never captures the pointer.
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
        // A null _sheetDragStart means no press is active, or EndSheetDrag has already run, so
        // stray moves are ignored.
        if (_sheetDragStart is not { } start || sender is not Border card || card.Parent is not Layoutable host) return;
        var pos = e.GetPosition(this);
        double dy = (pos.Y - start.Y) / _sheetScale;
        double dx = (pos.X - start.X) / _sheetScale;

        if (!_sheetDragging)
        {
            // Вертикальный жест, вверх — только у expandable-шитов.
            if (Math.Abs(dy) < SheetDragStartThreshold || Math.Abs(dx) > Math.Abs(dy) || (dy < 0 && !_sheetExpandable)) return;
            _sheetDragging = true;
            // Transitions on the card and host are cleared so the translate and height follow the
            // finger with no lag. EndSheetDrag restores the card's saved Transitions.
            _sheetCardTransitions = card.Transitions;
            card.Transitions = null;
            host.Transitions = null;
            // Capture keeps moves and the release coming to the card even when the pointer leaves
            // it.
            e.Pointer.Capture(card);
        }

        // Мгновенная скорость — разница положений в соседних точках.
        if (e.Timestamp > _sheetLastMoveTs)
            _sheetVelocity = (dy - _sheetLastMoveY) / (e.Timestamp - _sheetLastMoveTs);
        _sheetLastMoveTs = e.Timestamp;
        _sheetLastMoveY = dy;

        _sheetDragDy = dy;
        // Dragging up (negative dy) raises rawHeight above the base height. Dragging down lowers
        // it.
        double rawHeight = _sheetBaseHeight - dy;

        double ty = 0;
        if (_sheetExpandable)
        {
            // Высота — между обычной и раскрытой; ниже обычной карточка уезжает вниз.
            double canvas = Math.Clamp(rawHeight, 434, 596);
            host.SetCurrentValue(Layoutable.HeightProperty, canvas);
            ty = Math.Max(0, 434 - rawHeight);
        }
        else
        {
            // Только вниз — вслед за пальцем.
            ty = Math.Max(0, dy);
        }
        // Invariant culture keeps the decimal separator a dot, which the transform parser expects
        // whatever the system locale.
        card.RenderTransform = TransformOperations.Parse("translateY(" + ty.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px)");
        e.Handled = true;
    }

    private void OnSheetCardPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The release is marked handled only after a real drag, so a simple tap still reaches the
        // card's children.
        if (_sheetDragging) e.Handled = true;
        EndSheetDrag(sender as Border, e.Pointer);
    }

    /// <summary>
    /// Losing capture ends the gesture with no pointer to release. After a normal release,
    /// Capture(null) raises this event again, and that second EndSheetDrag returns early because
    /// _sheetDragging is already false.
    /// </summary>
    private void OnSheetCardPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        => EndSheetDrag(sender as Border, null);

    // Закрыть / раскрыть / вернуть в карточку — по величине тяги и скорости при отпускании.
    private void EndSheetDrag(Border? card, IPointer? pointer)
    {
        // The state is reset before the early return, so even a press that never became a drag is
        // forgotten.
        bool wasDragging = _sheetDragging;
        _sheetDragStart = null;
        _sheetDragging = false;
        if (!wasDragging || card == null) return;
        pointer?.Capture(null);
        if (DataContext is not MainViewModel vm) return;

        double dy = _sheetDragDy;
        double velocity = _sheetVelocity;

        // Лист был раскрыт, когда жест начался.
        bool expanded = _sheetExpandable && _sheetBaseHeight > 434;
        // Путь ниже обычной высоты: раскрытый лист тяга вниз сначала сворачивает,
        // а уже потом закрывает.
        double pulled = Math.Max(0, dy - (_sheetBaseHeight - 434));
        // A fast downward flick on an expanded sheet only dismisses once the card has gone below
        // normal height. Otherwise it only collapses.
        bool dismissed = pulled > SheetDismissDistance
                         || (velocity > SheetDismissVelocity && (!expanded || pulled > 0));

        bool expand = false;
        if (!dismissed && _sheetExpandable)
        {
            // An expanded sheet stays expanded unless it is pulled down past SheetSnapDistance or
            // flicked faster than SheetSnapVelocity. A collapsed sheet expands when dragged up
            // more than 30 units or flicked up faster than 0.4 per tick.
            expand = expanded ? !(dy > SheetSnapDistance) && !(velocity > SheetSnapVelocity)
                              : dy < -SheetSnapDistance || velocity < -SheetSnapVelocity;
        }

        // Плавный возврат/раскрытие: высота анимируется на родителе карточки;
        // локальные Transitions живут только на время возврата.
        var host = _sheetExpandable ? card.Parent as Layoutable : null;
        if (host != null)
        {
            // The transition is installed before the view model changes, so the height change that
            // follows (the final SetCurrentValue) animates from the dragged height.
            host.Transitions = new Transitions
            { new DoubleTransition { Property = Layoutable.HeightProperty, Duration = TimeSpan.FromMilliseconds(350), Easing = new CubicEaseOut() } };
            // The transition is removed after 400 ms, the 350 ms animation plus a margin, so the
            // next drag's height updates apply at once again.
            DispatcherTimer.RunOnce(() => host.Transitions = null, TimeSpan.FromMilliseconds(400));
        }

        if (dismissed && vm.IsSheetOpen)
        {
            // The expanded flag is cleared before closing, so the next sheet opens at normal
            // height.
            vm.IsSheetExpanded = false;
            vm.CloseSheetCommand.Execute(null);
        }
        else
        {
            if (_sheetExpandable) vm.IsSheetExpanded = expand;
        }

        // Вернуть карточке её Transitions и снять сдвиг.
        card.Transitions = _sheetCardTransitions;
        _sheetCardTransitions = null;
        // Clearing the translate lets the restored card Transitions animate it back to zero.
        card.ClearValue(Visual.RenderTransformProperty);
        // The host snaps to the height the view model now reports: normal, expanded, or whatever
        // it sets after closing.
        host?.SetCurrentValue(Layoutable.HeightProperty, vm.SheetCanvasHeight);
    }
    // Тап вне карточки закрывает информационный алерт.
    private void OnInfoAlertOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        // The visibility check keeps a click on a hidden or fading overlay from running the
        // command.
        if (DataContext is MainViewModel vm && vm.IsInfoAlertDialogVisible)
            vm.CloseInfoAlertDialogCommand.Execute(null);
    }

    // Тап по затемнению закрывает соответствующий диалог.
    private void OnConsentOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        // This handler, like the unsubscribe one below it, closes the dialog without checking
        // visibility first.
        if (DataContext is MainViewModel vm) vm.CloseRecurringConsentCommand.Execute(null);
    }
    private void OnUnsubscribeOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.CloseUnsubscribeDialogCommand.Execute(null);
    }
    private void OnFaqOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.IsFaqAnswerDialogVisible)
            vm.CloseFaqAnswerDialogCommand.Execute(null);
    }

    // DataContext главного окна может смениться уже после конструктора — переподписываемся
    // на свежий VM.
    private void OnRootDataContextChanged(object? sender, EventArgs e)
    {
        // Отписка от прежней модели.
        if (_modalSubscribedVm != null)
        {
            // Removing the handler first stops the old view model from still driving this window
            // after the switch.
            _modalSubscribedVm.PropertyChanged -= OnModalVmPropertyChanged;
            _modalSubscribedVm = null;
        }
        // A null is passed on when DataContext is not a MainViewModel.
        SubscribePageWindow(DataContext as MainViewModel);
        if (DataContext is MainViewModel vm)
        {
            _modalSubscribedVm = vm;
            vm.PropertyChanged += OnModalVmPropertyChanged;
        }
    }

    // Модальный WebView2 создаётся лениво в WebModalHost при показе модалки
    // и сбрасывается при её закрытии.
    private void OnModalVmPropertyChanged(object? sender,
                                          System.ComponentModel.PropertyChangedEventArgs e)
    {
        // FindControl finds the host by name. If it is missing, the web modal logic is skipped
        // entirely.
        if (e.PropertyName == nameof(MainViewModel.IsWebModalVisible)
            && DataContext is MainViewModel vm
            && this.FindControl<ContentControl>("WebModalHost") is { } host)
        {
            if (vm.IsWebModalVisible)
            {
                // Даём анимации показа доиграть; за это время модалку могли уже закрыть.
                // При ошибке загрузки — открытие в браузере.
                DispatcherTimer.RunOnce(() =>
                {
                    // These checks run again after the delay: the modal may have closed, the
                    // DataContext may have changed, or a control may already exist. The Content
                    // check stops a second WebView from being created.
                    if (DataContext is not MainViewModel cur || !cur.IsWebModalVisible
                        || host.Content != null) return;
                    try
                    {
                        var wv = new WebViewControl { Url = cur.WebModalUrl };
                        // LoadingFailed may be raised off the UI thread, so the fallback is posted
                        // to the dispatcher.
                        wv.LoadingFailed += (_, _) => Dispatcher.UIThread.Post(() =>
                        {
                            cur.WebModalFallbackToBrowser();
                        });
                        // If the constructor or property setters throw, the catch below opens the
                        // page in the browser instead.
                        host.Content = wv;
                    }
                    catch { cur.WebModalFallbackToBrowser(); }
                }, TimeSpan.FromMilliseconds(320)); // 250мс анимация + запас
            }
            else
                host.Content = null;
        }
        // При переключении на FAQ-лист прокрутка ответа — наверх.
        if (e.PropertyName == nameof(MainViewModel.SheetKind)
            && DataContext is MainViewModel sheetVm && sheetVm.IsSheetFaq
            && this.FindControl<ScrollViewer>("FaqAnswerScroll") is { } faqScroll)
        {
            // The reset is posted at Background priority, so it runs after the pending layout of
            // the new sheet content.
            Dispatcher.UIThread.Post(() => faqScroll.Offset = new Vector(0, 0),
                                     DispatcherPriority.Background);
        }

        // На другую страницу — к её началу.
        if (e.PropertyName == nameof(MainViewModel.CurrentPage))
        {
            // Setting the field to null stops a running scroll-to-top, because ScrollTopFrame
            // returns when it finds no target.
            _scrollTopSv = null;   // плавный возврат шёл к телу прежней страницы
            if (this.FindControl<ScrollViewer>("ContentScroll") is { } content)
            {
                content.Offset = new Vector(0, 0);
                // The offset is reset now and again after pending layout, so the new page's
                // content, measured later, also starts at the top.
                Dispatcher.UIThread.Post(() => content.Offset = new Vector(0, 0),
                                         DispatcherPriority.Background);
            }
        }
    }

    // Нижний градиент скролла тела: показывается, только пока ниже есть контент.
    private void UpdateContentBottomFade()
    {
        if (this.FindControl<ScrollViewer>("ContentScroll") is not { } sv
            || this.FindControl<Border>("ContentBottomFade") is not { } fade) return;
        // The 1-unit tolerance hides the fade when the view is within a pixel of the end. Offset
        // 400, viewport 300 and extent 700.5 give 700 < 699.5, which is false, so the fade is
        // hidden.
        bool more = sv.Offset.Y + sv.Viewport.Height < sv.Extent.Height - 1;
        fade.Opacity = more ? 1 : 0;
    }

    // Escape и Enter: Escape сначала отдаётся странице, затем закрывает шит; Enter закрывает
    // открытый диалог как отмена. Диалог отписки закрывается любой из двух клавиш.
    private void OnRootKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // F2 opens and closes the tester journal where the build has it (debug and tester builds).
        if (e.Key == Key.F2 && vm.ToggleTesterJournal(Clipboard))
        {
            e.Handled = true;
            return;
        }
        // Only these two keys are handled. Any other key passes through without being marked
        // handled.
        if (e.Key is not (Key.Escape or Key.Enter)) return;

        // Escape сначала отдаётся вложенному окну страницы.
        if (e.Key == Key.Escape && vm.OnPageWindowEscape())
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape && vm.IsSheetOpen)
        {
            vm.CloseSheetCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // On Enter, the first visible dialog in this order is cancelled and the rest are left
        // alone.
        if (e.Key == Key.Enter)
        {
            if (vm.IsConfirmDialogVisible)
            {
                vm.CancelConfirmDialogCommand.Execute(null);
                e.Handled = true;
                return;
            }
            else if (vm.IsExitDialogVisible)
            {
                vm.CancelExitCommand.Execute(null);
                e.Handled = true;
                return;
            }
            else if (vm.IsErrorDialogVisible)
            {
                vm.CloseErrorDialogCommand.Execute(null);
                e.Handled = true;
                return;
            }
            else if (vm.IsSmartModeDialogVisible)
            {
                vm.CloseSmartModeDialogCommand.Execute(null);
                e.Handled = true;
                return;
            }
            else if (vm.IsInfoAlertDialogVisible)
            {
                vm.CloseInfoAlertDialogCommand.Execute(null);
                e.Handled = true;
                return;
            }
            else if (vm.IsRecurringConsentDialogVisible)
            {
                vm.CloseRecurringConsentCommand.Execute(null);
                e.Handled = true;
                return;
            }
            else if (vm.IsConfigurationChangedDialogVisible)
            {
                vm.CloseConfigurationChangedDialogCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Escape reaches this point only when no page window consumed it and no sheet is open.
        if (vm.IsUnsubscribeDialogOpen)
        {
            vm.CloseUnsubscribeDialogCommand.Execute(null);
            e.Handled = true;
        }
    }

    // Встроенная пилюля вкладок: Grid из 3–4 равных колонок; индекс под курсором переключает
    // вкладку сразу через NavigateToCommand (Clicked бы сработал только на отпускании).
    private void OnNavBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid grid || DataContext is not MainViewModel vm) return;
        if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
        e.Handled = true;
        // The flag gates the move and release handlers, so they only act on a press that began on
        // the bar.
        _navDrag = true;
        // Capture keeps tracking the pointer while the drag goes past the bar's edges.
        e.Pointer.Capture(grid);
        // A scale above 1 puts the pill into its pressed look and starts the icon magnification
        // loop.
        SetNavPillScale(1.3, 1.27);
        NavDragTo(grid, vm, e.GetPosition(grid).X);
        // Нажатие на активную вкладку — при отпускании прокрутка к началу.
        _navPressClock.Restart();
        var page = NavPageName(vm, NavIndexAt(grid, vm, e.GetPosition(grid).X));
        // Scroll-to-top on release happens only when the press started on the page that was
        // already current.
        _navReselectOnRelease = page == vm.CurrentPage;
        // The page switches on press without waiting for release.
        if (page != null && page != vm.CurrentPage) vm.NavigateToCommand.Execute(page);
    }
    private void OnNavBarPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_navDrag || sender is not Grid grid || DataContext is not MainViewModel vm) return;
        NavDragTo(grid, vm, e.GetPosition(grid).X);
    }
    private void OnNavBarPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Capture(null) below raises PointerCaptureLost, and that handler sees _navDrag already
        // false and does nothing.
        if (!_navDrag || sender is not Grid grid) return;
        _navDrag = false;
        e.Pointer.Capture(null);
        SetNavPillScale(1, 1);
        if (DataContext is not MainViewModel vm) return;
        int idx = NavIndexAt(grid, vm, e.GetPosition(grid).X);
        // NavDragEnd runs before navigation, and the page is taken from the release position, so
        // dragging to another tab and letting go selects it.
        vm.NavDragEnd();
        var page = NavPageName(vm, idx);
        if (page != null && page != vm.CurrentPage)
            vm.NavigateToCommand.Execute(page);
        else if (page != null && _navReselectOnRelease
                 && this.FindControl<ScrollViewer>("ContentScroll") is { } sv)
            AnimateScrollToTop(sv);
    }

    // Плавное возвращение прокрутки к началу тела текущей вкладки — от 300 до 550 мс
    // в зависимости от расстояния.
    private void AnimateScrollToTop(ScrollViewer sv)
    {
        double from = sv.Offset.Y;
        // Offsets under 1 are treated as already at the top, and no animation starts.
        if (from < 1) return;
        _scrollTopSv = sv;
        _scrollTopFrom = _scrollTopLast = from;
        // Duration grows by 1 ms per 4 units of distance. From 100 it is 325 ms, from 600 it is
        // 450 ms, and from 2000 it is clamped to 550 ms.
        _scrollTopDurationMs = Math.Clamp(300 + from / 4, 300, 550);
        _scrollTopClock.Restart();
        RequestAnimationFrame(ScrollTopFrame);
    }
    // Ease-out cubic: смещение = from·(1−t)³; прокрутка пользователем прерывает анимацию.
    private void ScrollTopFrame(TimeSpan _)
    {
        var sv = _scrollTopSv;
        if (sv == null) return;
        // If the real offset has drifted more than 2 from the last value written, something else
        // scrolled, and the animation stops without writing again.
        if (Math.Abs(sv.Offset.Y - _scrollTopLast) > 2) { _scrollTopSv = null; return; } // сбили колесом
        // The stopwatch makes progress depend on time and not on how many frames are rendered.
        double t = Math.Min(1, _scrollTopClock.Elapsed.TotalMilliseconds / _scrollTopDurationMs);
        double ease = 1 - Math.Pow(1 - t, 3);
        // Halfway through, t = 0.5 gives ease 0.875, leaving 12.5% of the starting offset.
        _scrollTopLast = _scrollTopFrom * (1 - ease);
        sv.Offset = new Vector(sv.Offset.X, _scrollTopLast);

        if (t < 1) RequestAnimationFrame(ScrollTopFrame);
        else _scrollTopSv = null;
    }

    /// <summary>
    /// A lost capture ends the press without navigating or scrolling, but it still resets the pill
    /// and the view model's drag state.
    /// </summary>
    private void OnNavBarPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (!_navDrag) return;
        _navDrag = false;
        SetNavPillScale(1, 1);
        (DataContext as MainViewModel)?.NavDragEnd();
    }

    // Без вкладки «Режимы» в полоске три колонки, а не четыре.
    private static int NavColumns(MainViewModel vm) => vm.IsModesTabVisible ? 4 : 3;

    private static int NavIndexAt(Grid grid, MainViewModel vm, double x)
    {
        int columns = NavColumns(vm);
        double seg = grid.Bounds.Width / columns;
        // Width 300 with 3 columns gives seg 100. x = 250 maps to 2, and x = 350 or a negative x
        // is clamped into 0..2. A bar with no width yet returns 0.
        return seg <= 0 ? 0 : Math.Clamp((int)(x / seg), 0, columns - 1);
    }

    // Видимый индекс → реальный: без вкладки «Режимы» индексы начиная с первого сдвигаются на один.
    private static int NavRealIndex(MainViewModel vm, int visIdx)
        => vm.IsModesTabVisible || visIdx < 1 ? visIdx : visIdx + 1;

    /// <summary>
    /// Any real index outside 0..3 returns null, and callers then skip navigation.
    /// </summary>
    private static string? NavPageName(MainViewModel vm, int visIdx) => NavRealIndex(vm, visIdx) switch
    {
        0 => "Главная", 1 => "Сайты", 2 => "Поддержка", 3 => "Настройки", _ => null
    };

    private void NavDragTo(Grid grid, MainViewModel vm, double x)
    {
        int columns = NavColumns(vm);
        double seg = grid.Bounds.Width / columns;
        if (seg <= 0) return;
        // The pill is centred under the pointer but kept inside the bar. With seg 100, x = 30
        // gives pillX 0 instead of −20.
        double pillX = Math.Clamp(x - seg / 2, 0, grid.Bounds.Width - seg);
        vm.NavDragUpdate(pillX, NavRealIndex(vm, NavIndexAt(grid, vm, x)));
    }

    // Включает стеклянный фон полоски вкладок и пилюли.
    private void EnableTabBarGlass()
    {
        try
        {
            // Any exception from finding or activating the backdrops is swallowed, and the flags
            // already set stay as they are.
            if (this.FindControl<LiquidGlassBackdrop>("TabBarGlass") is { } glass)
                glass.IsActive = true;
            if (this.FindControl<LiquidGlassBackdrop>("NavPillGlass") is { } pillGlass)
                pillGlass.IsActive = true;
        }
        catch { }
    }

    // Масштаб пилюли-индикатора; масштаб больше 1 — нажатое состояние: линза,
    // обводка и увеличение иконок вкладок.
    private void SetNavPillScale(double scaleX, double scaleY)
    {
        try
        {
            bool pressed = scaleX > 1 || scaleY > 1;
            // The pill is only scaled when its RenderTransform is already a ScaleTransform.
            // Otherwise only the glass, the rim and the icons change.
            if (this.FindControl<Panel>("NavIndicatorPill")?.RenderTransform is ScaleTransform t)
            {
                t.ScaleX = scaleX;
                t.ScaleY = scaleY;
            }
            if (this.FindControl<LiquidGlassBackdrop>("NavPillGlass") is { } pillGlass)
                pillGlass.Press = pressed ? 1 : 0;
            if (this.FindControl<Border>("NavPillPressRim") is { } rim)
                rim.Opacity = pressed ? 1 : 0;
            _navMagnify = pressed;
            // The loop is started on both press and release, so the icons ease in and also ease
            // back to normal size.
            StartNavTabScaleLoop();
        }
        catch { }
    }

    private void StartNavTabScaleLoop()
    {
        // The guard keeps to a single chain of frame callbacks, however often the scale is set.
        if (_navScaleLoop) return;
        _navScaleLoop = true;
        _navScaleClock.Restart();
        _navScaleLastMs = 0;
        RequestAnimationFrame(NavTabScaleFrame);
    }
    // Кадр увеличения иконок: уровень экспоненциально стремится к цели; в скрытом
    // или свёрнутом окне цикл останавливается.
    private void NavTabScaleFrame(TimeSpan _)
    {
        double msNow = _navScaleClock.Elapsed.TotalMilliseconds;
        // The step is capped at 100 ms, so a long gap between frames cannot overshoot. A negative
        // step is treated as 0.
        double dtMs = Math.Clamp(msNow - _navScaleLastMs, 0, 100);
        _navScaleLastMs = msNow;
        // A hidden or minimized window drops the icons to normal size at once and ends the loop.
        // The next press restarts it.
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            _navMagnify = false;
            _navMagnifyLevel = 0;
            ApplyNavTabScales();
            _navScaleLoop = false;
            return;
        }
        double target = _navMagnify ? 1.0 : 0.0;
        // Each frame closes the fraction 1 − e^(−dt/NavTabEaseMs) of the remaining gap, so the
        // easing speed does not depend on frame rate.
        _navMagnifyLevel += (target - _navMagnifyLevel) * (1 - Math.Exp(-dtMs / NavTabEaseMs));
        // Near-zero levels snap to 0, so the release animation ends instead of approaching zero
        // forever.
        if (!_navMagnify && _navMagnifyLevel < 0.002) _navMagnifyLevel = 0;
        ApplyNavTabScales();
        if (_navMagnify || _navMagnifyLevel > 0) RequestAnimationFrame(NavTabScaleFrame);
        else _navScaleLoop = false;
    }

    // Иконки вкладок увеличиваются по близости к центру пилюли-индикатора.
    private void ApplyNavTabScales()
    {
        var indicatorHost = this.FindControl<Border>("NavIndicatorPillHost");
        double pillW = indicatorHost?.Bounds.Width ?? 0;
        // The pill centre is taken from the host's TranslateTransform X plus half its width.
        // Without that transform the centre is 0.
        double pillCx = indicatorHost?.RenderTransform is TranslateTransform ht
            ? ht.X + pillW / 2 : 0;
        foreach (var name in NavTabNames)
        {
            if (this.FindControl<Panel>(name) is not { } tab) continue;
            double scale = 1;
            if (_navMagnifyLevel > 0 && pillW > 0 && tab.IsVisible)
            {
                // d is the distance between the tab centre and the pill centre, measured in pill
                // widths. Tabs one pill width or more away get t = 0 and stay at scale 1. At d =
                // 0.5, half of NavTabMagnify × level is added.
                double d = Math.Abs(tab.Bounds.X + tab.Bounds.Width / 2 - pillCx) / pillW;
                double t = Math.Max(0, 1 - d);
                scale = 1 + NavTabMagnify * _navMagnifyLevel * t;
            }
            if (tab.RenderTransform is ScaleTransform st)
            {
                st.ScaleX = scale;
                st.ScaleY = scale;
            }
            else tab.RenderTransform = new ScaleTransform(scale, scale);
        }
    }

    // Свои кнопки окна.
    private void OnWinMinimize(object? sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;
    /// <summary>
    /// This toggles between Maximized and Normal. From Minimized it maximizes.
    /// </summary>
    private void OnWinMaximize(object? sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
    private void OnWinClose(object? sender, RoutedEventArgs e) => Close();

    // Окно без рамки — перетаскивание за шапку (кнопки в ней Handled и сюда не доходят).
    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a move drag. Other buttons on the header do nothing here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    // Тап по затемнению закрывает модалку ошибки, как «OK»
    private void OnErrorOverlayClick(object? sender, PointerPressedEventArgs e)
    {
        // No visibility check is made: any tap on the overlay runs the close command.
        if (DataContext is MainViewModel vm) vm.CloseErrorDialogCommand.Execute(null);
    }

}
