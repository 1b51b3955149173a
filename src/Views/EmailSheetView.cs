/*
 * Code-behind for a two-step sheet where the user enters an email and then a code. It keeps both
 * text boxes in step with a view model and drives focus, scrolling and animations from the view
 * model's events. It also lets a horizontal strip of domain chips scroll by wheel or by drag.
 * Attach moves all subscriptions to the new view model whenever DataContext changes, and property
 * notifications push the view model's canonical text back into the fields. The _syncing flag stops
 * the view's own writes to a field from being handled again as typing.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace TalriRia.Views;

public partial class EmailSheetView : UserControl
{
    private ViewModels.EmailSheetViewModel? _vm;
    /// <summary>
    /// True while the view is writing a field, or while the view model handles typed email text.
    /// The TextChanged and Sync methods return early while it is set.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Drag state for the chip strip: pressed and dragging flags, plus the pointer X and the scroll
    /// offset when the press began.
    /// </summary>
    private bool _chipsPressed;
    private bool _chipsDragging;
    private double _chipsStartX;
    private double _chipsStartOffset;
    /// <summary>
    /// Pixels the pointer must move after a press before it counts as a drag. Smaller moves are
    /// left unhandled, so the press can still act on a chip.
    /// </summary>
    private const double ChipsDragThreshold = 6;

    public EmailSheetView()
    {
        InitializeComponent();
        // A DataContext that is not this view model type gives null, which detaches the old view
        // model and attaches none.
        DataContextChanged += delegate { Attach(DataContext as ViewModels.EmailSheetViewModel); };
        EmailField.TextChanged += OnEmailFieldTextChanged;
        EmailField.KeyDown += OnEmailFieldKeyDown;
        EmailField.GotFocus += delegate { EmailFieldBox.Classes.Set("focused", true); };
        EmailField.LostFocus += delegate { EmailFieldBox.Classes.Set("focused", false); };
        CodeField.TextChanged += OnCodeFieldTextChanged;
        CodeField.KeyDown += OnCodeFieldKeyDown;
        CodeField.GotFocus += delegate { if (_vm is not null) _vm.IsCodeFocused = true; };
        CodeField.LostFocus += delegate { if (_vm is not null) _vm.IsCodeFocused = false; };
        // Tunnel routing lets the strip see pointer events before the chip buttons inside it.
        DomainChips.AddHandler(PointerWheelChangedEvent, OnChipsWheel, RoutingStrategies.Tunnel, handledEventsToo: false);
        DomainChips.AddHandler(PointerPressedEvent, OnChipsPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
        DomainChips.AddHandler(PointerMovedEvent, OnChipsMoved, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Handled events are also received here, so the drag state is cleared even when something
        // has already marked the release handled.
        DomainChips.AddHandler(PointerReleasedEvent, OnChipsReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        DomainChips.PointerCaptureLost += delegate { _chipsPressed = false; _chipsDragging = false; };
    }

    private void Attach(ViewModels.EmailSheetViewModel? vm)
    {
        // Re-attaching the same instance would subscribe every handler twice.
        if (ReferenceEquals(_vm, vm)) return;

        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.FocusCodeRequested -= OnFocusCodeRequested;
            _vm.StepChanged -= OnStepChanged;
            _vm.CodeRejected -= OnCodeRejected;
        }

        _vm = vm;
        if (vm is null) return;

        vm.PropertyChanged += OnVmPropertyChanged;
        vm.FocusCodeRequested += OnFocusCodeRequested;
        vm.StepChanged += OnStepChanged;
        vm.CodeRejected += OnCodeRejected;

        // Bring the new view model up to date with the current focus, text, icon and scroll
        // position.
        vm.IsCodeFocused = CodeField.IsFocused;
        SyncEmailField(programmatic: true);
        SyncCodeField();
        ApplyFailureIcon();
        SheetScroll.Offset = new Vector(0, 0);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ViewModels.EmailSheetViewModel.EmailText):
                SyncEmailField(programmatic: true);
                break;
            case nameof(ViewModels.EmailSheetViewModel.CodeText):
                SyncCodeField();
                break;
            case nameof(ViewModels.EmailSheetViewModel.FailureIcon):
                ApplyFailureIcon();
                break;
        }
    }

    private void OnEmailFieldTextChanged(object? sender, TextChangedEventArgs e)
    {
        // While _syncing is set, the EmailText notification raised inside OnEmailTyped does not
        // reach SyncEmailField. The field is rewritten below instead, with the caret kept near
        // where the user was typing.
        if (_syncing || _vm is null) return;
        var shown = EmailField.Text ?? "";
        var caret = EmailField.CaretIndex;
        _syncing = true;
        try { _vm.OnEmailTyped(shown); }
        finally { _syncing = false; }

        var canonical = _vm.EmailText;
        // The caret moves back by the number of characters the view model removed. Example: the
        // user sees 10 characters with the caret at 6, and the canonical text has 8, so the caret
        // goes to 6-2=4, clamped to the range 0..8.
        if (canonical != shown)
            SetEmailFieldText(canonical, Math.Clamp(caret - (shown.Length - canonical.Length), 0, canonical.Length));
    }

    private void SyncEmailField(bool programmatic)
    {
        if (_syncing || _vm is null) return;
        var canonical = _vm.EmailText;
        if ((EmailField.Text ?? "") == canonical) return;
        // For changes made by the program, the presenter chooses the caret position. Otherwise the
        // caret goes to the end.
        SetEmailFieldText(canonical,
            programmatic ? Services.Email.EmailSheetPresenter.CaretAfterProgrammaticChange(canonical) : canonical.Length);
    }

    private void SetEmailFieldText(string text, int caret)
    {
        _syncing = true;
        try
        {
            EmailField.Text = text;
            EmailField.CaretIndex = caret;
            // Collapse any selection onto the caret, so the replaced text is not left selected.
            EmailField.SelectionStart = caret;
            EmailField.SelectionEnd = caret;
        }
        finally { _syncing = false; }
    }

    private void OnEmailFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _vm is null) return;
        // Marked handled so Enter does not travel further up the tree.
        e.Handled = true;
        _vm.SubmitEmail();
    }

    private void OnCodeFieldTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_syncing || _vm is null) return;
        // The view model's CodeText notification calls SyncCodeField during this call. The
        // explicit call after it finds the text already equal and returns.
        _vm.OnCodeTyped(CodeField.Text ?? "");
        SyncCodeField();
    }

    private void SyncCodeField()
    {
        if (_syncing || _vm is null) return;
        var canonical = _vm.CodeText;
        if ((CodeField.Text ?? "") == canonical) return;
        _syncing = true;
        try
        {
            CodeField.Text = canonical;
            CodeField.CaretIndex = canonical.Length;
            CodeField.SelectionStart = canonical.Length;
            CodeField.SelectionEnd = canonical.Length;
        }
        finally { _syncing = false; }
    }

    private void OnCodeFieldKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _vm is null) return;
        e.Handled = true;
        _vm.SubmitCode();
    }

    private void OnFocusCodeRequested()
        => Dispatcher.UIThread.Post(FocusForStep, DispatcherPriority.Input);

    private void OnStepChanged()
    {
        // Each new step starts scrolled to the top, fades in, then focuses its field.
        SheetScroll.Offset = new Vector(0, 0);
        FadeIn();
        Dispatcher.UIThread.Post(FocusForStep, DispatcherPriority.Input);
    }

    private void FocusForStep()
    {
        var vm = _vm;
        // Focus is skipped while the view is not visible.
        if (vm is null || !IsEffectivelyVisible) return;
        try
        {
            if (vm.IsEnterEmail)
            {
                if (!EmailField.IsFocused)
                {
                    EmailField.Focus();
                    var caret = Services.Email.EmailSheetPresenter.CaretAfterProgrammaticChange(EmailField.Text);
                    EmailField.CaretIndex = caret;
                    EmailField.SelectionStart = caret;
                    EmailField.SelectionEnd = caret;
                }
            }
            else if (vm.IsEnterCode)
            {
                if (!CodeField.IsFocused) CodeField.Focus();
            }
            else if (EmailField.IsFocused || CodeField.IsFocused)
            {
                Focus();
            }
        }
        catch { }
    }

    private async void FadeIn()
    {
        if (!IsEffectivelyVisible) return;
        try
        {
            // Fades StepContent in from opacity 0 to 1 over 200 ms.
            var animation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(200),
                Easing = new CubicEaseOut(),
                Children =
                {
                    new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 0.0) } },
                    new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 1.0) } }
                }
            };
            await animation.RunAsync(StepContent);
        }
        catch { }
    }

    private async void OnCodeRejected()
    {
        try
        {
            // The shake animates TranslateTransform.X, so CodeRow needs a TranslateTransform for
            // it to act on.
            if (CodeRow.RenderTransform is not TranslateTransform)
                CodeRow.RenderTransform = new TranslateTransform();

            var animation = new Animation { Duration = TimeSpan.FromMilliseconds(420) };
            // Offsets alternate in direction and shrink in size, 14, 12, 9, 6, 3 pixels. Each cue
            // is a fraction of the 420 ms, so 0.119 is about 50 ms.
            foreach (var (cue, x) in new[] { (0.0, 0.0), (0.119, -14.0), (0.262, 12.0), (0.405, -9.0), (0.548, 6.0), (0.714, -3.0), (1.0, 0.0) })
                animation.Children.Add(new KeyFrame { Cue = new Cue(cue), Setters = { new Setter(TranslateTransform.XProperty, x) } });

            // Focus is posted before the await, so it is not held up by the shake.
            Dispatcher.UIThread.Post(FocusForStep, DispatcherPriority.Input);
            if (IsEffectivelyVisible)
                await animation.RunAsync(CodeRow);
        }
        catch { }
    }

    private void ApplyFailureIcon()
    {
        var vm = _vm;
        if (vm is null) return;
        // The resource key is built from the enum name. A FailureIcon of Seal looks up
        // "EmailIconSeal". If no matching Geometry is found, the path keeps its previous data.
        var key = "EmailIcon" + vm.FailureIcon.ToString();
        if (this.TryFindResource(key, out var geometry) && geometry is Geometry g)
            FailureIconPath.Data = g;
        FailureIconPath.Classes.Set("seal", vm.FailureIcon == Services.Email.EmailIcon.Seal);
    }

    private void OnChipClick(object? sender, RoutedEventArgs e)
    {
        // Each chip button's DataContext is its domain string.
        if (_vm is null || sender is not Button { DataContext: string domain }) return;
        _vm.ApplyDomainCommand.Execute(domain);
        // Posted so the field is focused and the caret placed after the command's text change has
        // reached the field.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                EmailField.Focus();
                var caret = Services.Email.EmailSheetPresenter.CaretAfterProgrammaticChange(EmailField.Text);
                EmailField.CaretIndex = caret;
                EmailField.SelectionStart = caret;
                EmailField.SelectionEnd = caret;
            }
            catch { }
        }, DispatcherPriority.Input);
    }

    private void ScrollChipsTo(double x)
    {
        // Example: extent 500 and viewport 300 give a maximum offset of 200. Any requested x is
        // kept within 0..200.
        var max = Math.Max(0, DomainChips.Extent.Width - DomainChips.Viewport.Width);
        DomainChips.Offset = new Vector(Math.Clamp(x, 0, max), 0);
    }

    private void OnChipsWheel(object? sender, PointerWheelEventArgs e)
    {
        // When there is nothing to scroll, the wheel event stays unhandled so an outer scroller
        // can use it.
        if (DomainChips.Extent.Width <= DomainChips.Viewport.Width) return;
        // The larger axis is used, so an ordinary vertical wheel scrolls the strip sideways, at 60
        // pixels per wheel unit.
        var delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
        ScrollChipsTo(DomainChips.Offset.X - delta * 60);
        e.Handled = true;
    }

    private void OnChipsPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press can begin a drag.
        if (!e.GetCurrentPoint(DomainChips).Properties.IsLeftButtonPressed) return;
        _chipsPressed = true;
        _chipsDragging = false;
        _chipsStartX = e.GetPosition(DomainChips).X;
        _chipsStartOffset = DomainChips.Offset.X;
    }

    private void OnChipsMoved(object? sender, PointerEventArgs e)
    {
        if (!_chipsPressed) return;
        var dx = e.GetPosition(DomainChips).X - _chipsStartX;
        if (!_chipsDragging)
        {
            if (Math.Abs(dx) < ChipsDragThreshold) return;
            _chipsDragging = true;
            // Capture keeps the move events arriving here when the pointer leaves the strip during
            // a drag.
            e.Pointer.Capture(DomainChips);
        }
        // The content follows the pointer. Dragging 40 pixels to the right from offset 100 scrolls
        // to 60.
        ScrollChipsTo(_chipsStartOffset - dx);
        e.Handled = true;
    }

    private void OnChipsReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releasing after a drag frees the capture and consumes the release, so the drag is not
        // also taken as a chip click.
        if (_chipsDragging)
        {
            e.Pointer.Capture(null);
            e.Handled = true;
        }
        _chipsPressed = false;
        _chipsDragging = false;
    }
}
