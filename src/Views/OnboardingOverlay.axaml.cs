/*
 * A three-page onboarding pager that runs its animations itself from one Stopwatch clock. Showing
 * the control calls Start, which resets every piece of state and starts the timer; hiding it calls
 * Stop. Frame steps each part in a fixed order: the pager, the footer, the hero demo, Skip, the
 * smart and support pages, then idle. Taps, keys and the idle timeout all go through ScrollTo or
 * Advance, which start an eased move of _pos; StepPager settles on the page when the move ends.
 * Finishing fades out Root, then raises Finished or Skipped.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Diagnostics;
using System.Linq;

namespace TalriRia.Views;

public partial class OnboardingOverlay : UserControl
{
    // ── pager ──────────────────────────────────────────────────────────────
    private const int IdleNudgeMs = 9000, IdleAdvanceMs = 25000;
    private const int HeroHintMs = 3000;
    /// <summary>
    /// Page width in pixels; the pager offset is -_pos * PageW, so _pos 1.5 gives X = -589.5.
    /// </summary>
    private const double PageW = 393;

    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Every *Ms and *Start timestamp counts milliseconds of this clock, which Start restarts, so
    /// Start must also reset each stored timestamp.
    /// </summary>
    private readonly Stopwatch _clock;
    /// <summary>
    /// Stops a second Start from running twice, and makes Frame ignore ticks that arrive after
    /// Stop.
    /// </summary>
    private bool _running;

    private readonly TranslateTransform _pagerT = new();
    // hero
    private readonly ScaleTransform _heroIlluS = new(), _heroOffS = new(),
        _heroOnS = new(), _knobS = new();
    private readonly RotateTransform _spinR = new();
    private readonly TranslateTransform _heroIlluT = new(), _knobT = new(), _heroTextT = new();
    // smart
    private readonly ScaleTransform _pillS = new(), _replyS = new(),
        _msg1S = new(), _msg2S = new();
    private readonly ScaleTransform[] _chipS = new ScaleTransform[6], _dotS = new ScaleTransform[3];
    private readonly TranslateTransform[] _chipT = new TranslateTransform[6];
    private readonly TranslateTransform _msg1T = new(), _msg2T = new(), _footerT = new();
    private readonly ScaleTransform _ctaS = new();
    private readonly ScaleTransform _skipS = new();   // пружина нажатия

    private readonly SolidColorBrush _trackBrush, _capBrush;

    // ── pager state ────────────────────────────────────────────────────────
    private int _page;
    /// <summary>
    /// The page being animated toward; it can be ahead of _page (the settled page), and the CTA
    /// label and keyboard steps count from it so quick presses chain.
    /// </summary>
    private int _target;
    private double _pos;                    // текущая анимированная позиция (0..2)
    private double _animFrom, _animTo;
    /// <summary>
    /// -1 means no page move is running; StepPager and StepIdle both test this.
    /// </summary>
    private long _animStartMs = -1;
    private const int PageAnimMs = 380;

    private bool _dragging, _dragMoved;
    private double _dragStartX, _dragStartPos;
    private long _lastWheelMs;
    /// <summary>
    /// Once set, blocks Advance, Skip, keys, idle advance and label changes; only Start clears it.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// Start of the idle countdown; every navigation resets it so idle counts from the last
    /// interaction.
    /// </summary>
    private long _settledAtMs;
    private bool _nudgeSent;

    private long _nudgeStartMs = -1;
    private double _nudgeAmp;

    private bool _ctaPressed;
    /// <summary>
    /// The Skip button fades in only while this goes from 0.5 to 1.
    /// </summary>
    private double _revealT;
    private long _finishFadeStartMs = -1;

    private bool _skipPressed;
    private double _skipScale;
    /// <summary>
    /// -1 means a normal finish; otherwise the page Skip was pressed on, so FinishAnimated raises
    /// Skipped instead of Finished.
    /// </summary>
    private int _skippedFrom = -1;

    // ── hero demo state ────────────────────────────────────────────────────
    private enum HeroPhase { Connecting, On, Off }
    private HeroPhase _hPhase = HeroPhase.On;
    private long _hPhaseAt;
    private int _hRound;
    private bool _hManual, _hRest;
    private long _hHintUntil;
    private double _hFade = 1;
    private double _hFadeFrom;
    private long _hFadeStart = -1;         // -1 = без затухания
    private bool _hFadeTargetOn = true;
    private double _hKnob;                 // 0 = Off, 1 = On
    private double _hKnobFrom;
    private long _hKnobStart = -1;
    private bool _hKnobTargetOn = true;
    private bool _hRevealed;
    private long _hRevealStart = 60;

    // page-3 state
    private readonly double[] _flight = new double[6];
    private readonly long[] _flightStart = new long[6];
    private double _vanish;
    private long _vanishStart = -1;
    private int _sRound;
    private int _sStep;
    private long _sPhaseAt;
    private double _laneW = 120, _sourceX;

    // page-2 state
    private int _cStep;
    private long _cStepAt;

    // ── assets ─────────────────────────────────────────────────────────────
    private Bitmap? _imgOff, _imgOn, _avatar;

    public event Action<int>? Finished;
    public event Action<int>? PageSettled;
    public event Action? DemoToggleTapped;
    public event Action<int>? AutoAdvanced;
    public event Action<int>? Skipped;     // int = индекс страницы, с которой скинулись

    /// <summary>
    /// Builds a TransformGroup with the transforms in the order given, so they apply in that order.
    /// </summary>
    static TransformGroup Group(params Transform[] ts) { var g = new TransformGroup(); foreach (var t in ts) g.Children.Add(t); return g; }

    // ── lifecycle ──────────────────────────────────────────────────────────
    /// <summary>Сброс и старт анимации при каждом показе, чтобы
    /// модалку можно было переоткрывать из «Помощи», а не только на первом
    /// запуске (контрол остаётся в визуальном дереве MainWindow навсегда).</summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property != IsVisibleProperty) return;
        // Start returns early if already running, so repeated true values do no harm.
        if (e.GetNewValue<bool>()) Start();
        else Stop();
    }

    private void Start()
    {
        if (_running) return;
        _running = true;
        LoadImages();
        ApplyTypeScale();
        _clock.Restart();
        _page = 0; _target = 0; _pos = 0; _finishing = false;
        _animStartMs = -1; _pagerT.X = 0;
        _settledAtMs = 0; _nudgeSent = false; _nudgeStartMs = -1;
        _revealT = 0; _finishFadeStartMs = -1;
        _skipPressed = false; _skipScale = 1; _skippedFrom = -1;
        // Skip stays hidden and untouchable until StepSkip reveals it on later frames.
        SkipBtn.Opacity = 0; SkipBtn.IsHitTestVisible = false; _skipS.ScaleX = _skipS.ScaleY = 1;
        _hRevealed = false; _hRevealStart = 60;
        ResetHero(); ResetSmart(); ResetSupport();
        CtaText.Text = "Далее"; CtaText.Opacity = 1; CtaCheck.Opacity = 0;
        Root.Opacity = 1; Root.RenderTransform = null;
        _tick.Start();
        // Posted rather than called directly, so focus is taken after the current visibility
        // change is handled; keys then reach OnKey.
        Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Input);
    }

    private void Stop()
    {
        _running = false;
        // Leaves the state as it is; the next Start resets it.
        _tick.Stop();
    }

    // ── layout ─────────────────────────────────────────────────────────────

    private void FitIllustrations()
    {
        Fit(Page0, Illu0, Text0);
        Fit(Page1, Illu1, Text1);
        Fit(Page2, Illu2, Text2);
    }

    /// Одна ширина контента на все три страницы, шрифт = каскад малого:
    /// если текст не влезает в 353dp — сначала уменьшаем его.
    private void ApplyTypeScale()
    {
        try
        {
            var ff = this.FindResource("AppFont") as FontFamily ?? FontFamily.Default;
            // Evaluates to 353; every page shares this content width.
            double cardW = Math.Min(353, 424);
            var titles = new[] { Page0, Page1, Page2 }
                .SelectMany(p => p.GetVisualDescendants().OfType<TextBlock>())
                .Where(t => t.Classes.Contains("onbTitle")).ToList();
            var subs = new[] { Page0, Page1, Page2 }
                .SelectMany(p => p.GetVisualDescendants().OfType<TextBlock>())
                .Where(t => t.Classes.Contains("onbSub")).ToList();
            double scale = 1.0;
            // Tries scales 1.00, 0.99 and so on, stopping at the first one where every title and
            // subtitle line fits. Rounding each step keeps the 0.80 bound exact despite
            // floating-point drift.
            while (scale > 0.80)
            {
                bool fits = true;
                foreach (var t in titles)
                    foreach (var line in (t.Text ?? "").Split('\n'))
                        if (TextWidthPx(line, ff, FontWeight.Bold, 28 * scale)
                            - 0.3 * scale * Math.Max(0, line.Length - 1) > cardW)
                        { fits = false; break; }
                if (fits) foreach (var t in subs)
                        foreach (var line in (t.Text ?? "").Split('\n'))
                            if (TextWidthPx(line, ff, FontWeight.Regular, 16 * scale) > cardW)
                            { fits = false; break; }
                if (fits) break;
                scale = Math.Round(scale - 0.01, 2);
            }
            // If nothing fit above 0.80, the loop leaves scale at 0.80 and this clamps it there.
            scale = Math.Max(0.80, scale);
            foreach (var t in titles) { t.FontSize = 28 * scale; t.LetterSpacing = -0.3 * scale; t.LineHeight = 34 * scale; }
            foreach (var t in subs) { t.FontSize = 16 * scale; t.LineHeight = 23 * scale; }
        }
        catch { }
    }

    // ── assets ─────────────────────────────────────────────────────────────

    private void LoadImages()
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        // The theme is re-read on every Start and the previous bitmaps are disposed first; the
        // avatar is loaded only once.
        _imgOff?.Dispose(); _imgOff = Load(dark ? "jalraria_off_dark.png" : "jalraria_off_light.png");
        _imgOn?.Dispose();  _imgOn  = Load(dark ? "jalraria_on_dark.png"  : "jalraria_on.png");
        _avatar ??= Load("logo_chat.png");
        HeroImgOff.Source = _imgOff;
        HeroImgOn.Source = _imgOn;
        ChatAvatarBig.Source = _avatar;
        ChatAvatar1.Source = _avatar;
        ChatAvatar2.Source = _avatar;
    }

    private static Bitmap? Load(string name)
    {
        // Returns null if the asset is missing or cannot be decoded, which leaves the Image
        // without a source.
        try { using var s = AssetLoader.Open(new Uri("avares://TalriRia/Assets/" + name)); return new Bitmap(s); }
        catch { return null; }
    }

    private long Now => _clock.ElapsedMilliseconds;

    // ── main loop ──────────────────────────────────────────────────────────

    private void Frame()
    {
        if (!_running) return;   // таймер дотикивал после закрытия — устройства мерцали
        long now = Now;
        // The pager goes first so the later steps read this frame's _pos.
        StepPager(now);
        StepFooter(now);
        StepHero(now);
        StepSkip(now);
        StepSmart(now);
        StepSupport(now);
        StepIdle(now);
    }

    // ── pager ──────────────────────────────────────────────────────────────

    private void StepPager(long now)
    {
        if (_animStartMs >= 0)
        {
            double t = Math.Clamp((now - _animStartMs) / (double)PageAnimMs, 0, 1);
            // Eases from where the move began; with FastOutSlowIn, most of the 380 ms motion
            // happens early.
            _pos = _animFrom + (_animTo - _animFrom) * FastOutSlowIn(t);
            // Snaps exactly onto the target page and settles on its rounded index.
            if (t >= 1) { _animStartMs = -1; _pos = _animTo; Settle((int)Math.Round(_animTo), now); }
        }
        _pagerT.X = -_pos * PageW;
    }

    private void Settle(int page, long now)
    {
        // Returning to the current page, such as after a move back, does not restart its demos.
        if (page == _page) return;
        _page = page;
        _settledAtMs = now; _nudgeSent = false;
        ResetHero(); ResetSmart(); ResetSupport();
        PageSettled?.Invoke(page);
        // Arriving on the last page gives the CTA a small nudge.
        if (page == 2) Nudge(0.03, now);
    }

    private void ScrollTo(int page, long now)
    {
        // Out-of-range requests clamp, so ScrollTo(3) goes to page 2.
        page = Math.Clamp(page, 0, 2);
        _target = page;
        UpdateCtaLabel();
        // Starts from the live _pos, so a redirect during a move carries on smoothly.
        _animFrom = _pos; _animTo = page; _animStartMs = now;
        _settledAtMs = now; _nudgeSent = false;
    }

    // ── CTA: весь сценарий ─────────────────────────────────────────────────

    private void Advance()
    {
        if (_finishing) return;
        long now = Now;
        _settledAtMs = now; _nudgeSent = false;
        // On the last page, or heading to it, the CTA finishes instead of scrolling.
        if (_target >= 2)
        {
            _finishing = true;
            _finishFadeStartMs = now;
            CtaText.Opacity = 0; CtaCheck.Opacity = 1;
            Nudge(0.04, now);
            // The 120 ms delay lets the check mark show before the fade begins.
            DispatcherTimer.RunOnce(FinishAnimated, TimeSpan.FromMilliseconds(120));
        }
        else ScrollTo(_target + 1, now);
    }

    private void FinishAnimated()
    {
        var sc = new ScaleTransform(1, 1);
        Root.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        Root.RenderTransform = sc;
        // The fade starts 60 ms later; until then p stays at 0.
        long start = Now + 60;
        var t = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, delegate { });
        t.Tick += delegate
        {
            double p = Math.Clamp((Now - start) / 280.0, 0, 1);
            double f = FastOutSlowIn(p);
            Root.Opacity = 1 - f;
            // Over 280 ms, Root fades to 0 while growing to 1.04×.
            sc.ScaleX = sc.ScaleY = 1 + 0.04 * f;
            // The timer stops here, so the completion event fires once.
            if (p >= 1) { t.Stop(); if (_skippedFrom >= 0) Skipped?.Invoke(_skippedFrom); else Finished?.Invoke(2); }
        };
        t.Start();
    }

    // ── Пропустить ─────────────────────────────────────────────────────────

    private void StepSkip(long now)
    {
        // Fully visible up to page 1, then fades out while moving to page 2: _pos 1.5 gives 0.5.
        double vis = Math.Clamp(2 - _pos, 0, 1);   // п.0–1; уходит с 2-го по пути
        double ff = _finishFadeStartMs >= 0
            ? 1 - Math.Clamp((now - _finishFadeStartMs) / 160.0, 0, 1) : 1;   // «Поехали» его гасит
        double rv = LinearOutSlowIn(Math.Clamp((_revealT - 0.5) / 0.5, 0, 1));
        SkipBtn.Opacity = vis * ff * rv;
        // Touchable only when more than half visible, not finishing, and at least partly revealed.
        SkipBtn.IsHitTestVisible = vis > 0.5 && !_finishing && rv > 0;
        double at = _skipPressed && !_finishing ? 0.94 : 1;
        // A spring that closes 35% of the gap each frame, snapping once within 0.001.
        _skipScale += (at - _skipScale) * 0.35;
        if (Math.Abs(_skipScale - at) < 0.001) _skipScale = at;
        _skipS.ScaleX = _skipS.ScaleY = _skipScale;
    }

    private void OnSkipReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Handled = true;   // не даём уехать листанию
        bool was = _skipPressed; _skipPressed = false;
        // The release counts only if the press began on the button.
        if (!was || _finishing || !SkipBtn.IsHitTestVisible) return;
        var p = e.GetPosition(SkipBtn);
        // Releasing outside the button cancels the skip.
        if (p.X < 0 || p.Y < 0 || p.X > SkipBtn.Bounds.Width || p.Y > SkipBtn.Bounds.Height) return;
        Skip();
    }

    private void Skip()
    {
        if (_finishing) return;
        long now = Now;
        _finishing = true;
        _finishFadeStartMs = now;
        // Rounds a position mid-move, so _pos 0.6 reports page 1.
        _skippedFrom = (int)Math.Round(_pos);
        // Freezes the pager where it is during the fade.
        _animStartMs = -1;
        _dragging = false;
        DispatcherTimer.RunOnce(FinishAnimated, TimeSpan.FromMilliseconds(120));
    }

    private void UpdateCtaLabel()
    {
        if (_finishing) return;
        CtaText.Text = _target >= 2 ? "Поехали" : "Далее";
    }

    private void StepFooter(long now)
    {
        // Dot widths and opacities follow _pos directly, so they morph during moves and drags.
        SetDot(DotA, 0); SetDot(DotB, 1); SetDot(DotC, 2);
        double nudge = 1;
        if (_nudgeStartMs >= 0)
        {
            double t = (now - _nudgeStartMs) / 1000.0;
            // Rises over 140 ms to 1 + amp, then rings as a damped cosine with a 420 ms period. It
            // ends after about 644 ms, when only about e⁻⁶ of the amplitude is left.
            if (t < 0.14) nudge = 1 + _nudgeAmp * (t / 0.14);
            else
            {
                double d = (t - 0.14) / 0.42;
                nudge = 1 + _nudgeAmp * Math.Exp(-5 * d) * Math.Cos(2 * Math.PI * d);
                if (d > 1.2) _nudgeStartMs = -1;
            }
        }
        double press = _ctaPressed ? 0.96 : 1;
        // Press and nudge multiply, so a pressed CTA still wobbles.
        _ctaS.ScaleX = _ctaS.ScaleY = nudge * press;
    }

    private void SetDot(Border d, int i)
    {
        // 1 on the dot's own page, falling to 0 one page away: at _pos 0.25, dot A gets on = 0.75
        // and width 16.5.
        double on = Math.Clamp(1 - Math.Abs(_pos - i), 0, 1);
        d.Width = 6 + 14 * on;   // 6 → 20
        d.Opacity = 0.22 + 0.78 * on;
    }

    private void Nudge(double amp, long now) { _nudgeAmp = amp; _nudgeStartMs = now; }

    // ── idle ───────────────────────────────────────────────────────────────

    private void StepIdle(long now)
    {
        // The idle clock is paused while finishing, dragging or moving.
        if (_finishing || _dragging || _animStartMs >= 0) return;
        long since = now - _settledAtMs;
        // After 9 s without input the CTA nudges once per idle period.
        if (!_nudgeSent && since >= IdleNudgeMs) { _nudgeSent = true; Nudge(0.04, now); }
        if (since >= IdleAdvanceMs)
        {
            _settledAtMs = now; _nudgeSent = false;
            // Reports the page being left before moving on; at 25 s on the last page, Advance
            // finishes the onboarding.
            AutoAdvanced?.Invoke(_page);
            if (_page < 2) ScrollTo(_page + 1, now);
            else Advance();
        }
    }

    // ── input ──────────────────────────────────────────────────────────────

    private void OnCtaClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Advance();

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (_finishing) return;
        switch (e.Key)
        {
            // Enter and Space act like the CTA, including finishing on the last page.
            case Key.Enter: case Key.Space:
                Advance(); e.Handled = true; break;
            case Key.Right:
                _settledAtMs = Now; _nudgeSent = false;
                if (_target < 2) { ScrollTo(_target + 1, Now); e.Handled = true; }
                break;
            case Key.Back: case Key.Left:
                _settledAtMs = Now; _nudgeSent = false;
                // Left and Back only step back; on the first page they pass the key on unhandled.
                if (_target > 0) { ScrollTo(_target - 1, Now); e.Handled = true; }
                break;
        }
    }
}
