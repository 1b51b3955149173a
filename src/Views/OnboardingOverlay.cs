/*
 * Runs a three-page onboarding pager and a scripted animation on each page. Wheel and drag input
 * move the fractional page position `_pos` and pick `_target`. A committed page change is animated
 * through `_animFrom`, `_animTo` and `_animStartMs`, or through `ScrollTo` for the wheel.
 * `OnFrame` hands each tick to `Frame`. `StepHero`, `StepSmart` and `StepSupport` advance their
 * timed steps only while their page is shown, no drag is active and `_animStartMs` is negative,
 * but they write their transforms and opacities on every call. All timing uses millisecond stamps
 * from `Now`, and -1 marks a start time that is not running.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using TalriRia.Controls;

namespace TalriRia.Views;

public partial class OnboardingOverlay : UserControl
{
    // ──────────────────────────────────────────────────────────────
    //  PAGER CONTROLLER (3 пэйджа со свайпом / колесом)
    // ──────────────────────────────────────────────────────────────
    private void OnWheel(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (_finishing) return;
        var now = Now;
        // At most one page step per 400 ms, so a single fast trackpad fling cannot skip two pages.
        if (now - _lastWheelMs < 400) return;
        // Trackpad sends both axes; use the dominant one and ignore noise.
        var d = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
        // Deltas below 0.2 count as noise; returning before the timestamp update keeps such noise
        // from restarting the 400 ms window.
        if (Math.Abs(d) < 0.2) return;
        _lastWheelMs = now;
        // A negative delta advances and a positive one goes back; at the first or last page
        // nothing moves, but the event is still marked handled below.
        if (d < 0 && _target < 2) ScrollTo(_target + 1, now);
        else if (d > 0 && _target > 0) ScrollTo(_target - 1, now);
        e.Handled = true;
    }

    private void OnPagerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // A new drag cannot start while a page animation is running or the overlay is finishing.
        if (_finishing || _animStartMs >= 0) return;
        _dragging = true;
        _dragMoved = false;
        // Capturing the pointer to `PagerHost` keeps move and release events arriving after the
        // pointer leaves the pager.
        _dragStartX = e.GetPosition(Root).X;
        _dragStartPos = _pos;
        e.Pointer.Capture(PagerHost);
    }

    private void OnPagerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (!_dragging) return;
        var dx = e.GetPosition(Root).X - _dragStartX;
        // The 4 px threshold separates a tap from a drag; only a drag makes the release handler
        // animate.
        if (Math.Abs(dx) > 4) _dragMoved = true;
        // `_pos` is in page units, so dragging left by one page width adds 1; for example,
        // starting at 0 with dx = -0.5·PageW gives 0.5.
        _pos = Math.Clamp(_dragStartPos - dx / PageW, 0, 2);
        // Dragging counts as movement, so the settled timestamp restarts and `_nudgeSent` is
        // cleared.
        _settledAtMs = Now;
        _nudgeSent = false;
        // At ≥30% through a gesture commit the direction.
        int dir = dx < 0 ? (int)Math.Round(_dragStartPos) + 1 : (int)Math.Round(_dragStartPos) - 1;
        // This updates the target and the call-to-action label while the finger is still down; for
        // example, starting on page 1 and dragging right to `_pos` 0.6 gives a shift of -0.4, so
        // `_target` becomes 0.
        if (Math.Abs(_pos - _dragStartPos) > 0.3 && dir != _target)
        {
            _target = Math.Clamp(dir, 0, 2);
            UpdateCtaLabel();
        }
    }

    private void OnPagerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        var shift = _pos - _dragStartPos;
        // A move of at least 0.3 page commits the neighbour, otherwise the pager snaps back; from
        // page 0, 0.35 goes to page 1 and 0.25 stays on 0.
        int target = Math.Abs(shift) >= 0.3
            ? (int)Math.Round(_dragStartPos + Math.Sign(shift))
            : (int)Math.Round(_dragStartPos);
        target = Math.Clamp(target, 0, 2);
        // A tap starts no animation and leaves the event unhandled for other release handlers.
        if (_dragMoved)
        {
            _target = target;
            UpdateCtaLabel();
            // The animation starts from the fractional position where the finger let go, so the
            // snap continues smoothly.
            _animFrom = _pos;
            _animTo = target;
            _animStartMs = Now;
            e.Handled = true;
        }
    }

    private void ResetHero()
    {
        // Puts the hero demo back to Off with no fade or knob animation running (start stamps -1).
        _hPhase = HeroPhase.Off;
        _hPhaseAt = Now;
        _hRound = 0;
        _hManual = false;
        _hRest = false;
        _hHintUntil = -1;
        _hFade = 0;
        _hFadeStart = -1;
        _hFadeTargetOn = false;
        _hKnob = 0;
        _hKnobStart = -1;
        _hKnobTargetOn = false;
    }

    private void SetHeroPhase(HeroPhase phase, long now)
    {
        _hPhase = phase;
        _hPhaseAt = now;
        // Connecting and On both count as on, so Connecting→On does not restart the fade or knob;
        // each restart begins from the current value, so reversing mid-animation has no jump.
        bool on = phase != HeroPhase.Off;
        if (on != _hFadeTargetOn)
        {
            _hFadeTargetOn = on;
            _hFadeFrom = _hFade;
            _hFadeStart = now;
        }
        if (on != _hKnobTargetOn)
        {
            _hKnobTargetOn = on;
            _hKnobFrom = _hKnob;
            _hKnobStart = now;
        }
    }

    private void StepHero(long now)
    {
        bool heroLive = _page == 0 && _animStartMs < 0 && !_dragging;
        double reveal = 1;
        // The first reveal runs once over 700 ms; `ApplyReveal` staggers illustration, text and
        // footer at 0, 0.24 and 0.42 of it.
        if (!_hRevealed)
        {
            double t = Math.Clamp((now - _hRevealStart) / 700.0, 0, 1);
            if (t >= 1) _hRevealed = true;
            reveal = t;
        }
        _revealT = reveal;
        ApplyReveal(HeroIllu, _heroIlluS, _heroIlluT, reveal, 0, 24, 0.96);
        ApplyReveal(Text0, null, _heroTextT, reveal, 0.24, 14, 1);
        ApplyReveal(Footer, null, _footerT, reveal, 0.42, 10, 1);

        // Auto-play: two rounds Off → Connecting → On, then rest on On.
        if (heroLive && !_hManual)
        {
            long elapsed = now - _hPhaseAt;
            switch (_hPhase)
            {
                case HeroPhase.Off:
                    // The script is Off 900 ms → Connecting 1200 ms → On 2600 ms → Off 1500 ms →
                    // Connecting → On, where it rests.
                    if (_hRound < 2 && elapsed >= (_hRound == 0 ? 900 : 1500))
                        SetHeroPhase(HeroPhase.Connecting, now);
                    break;
                case HeroPhase.Connecting:
                    if (elapsed >= 1200) SetHeroPhase(HeroPhase.On, now);
                    break;
                case HeroPhase.On:
                    if (!_hRest && elapsed >= 2600)
                    {
                        _hRound++;
                        // After the second round `_hRest` stops the autoplay and leaves the hero
                        // on On.
                        if (_hRound >= 2) _hRest = true;
                        else SetHeroPhase(HeroPhase.Off, now);
                    }
                    break;
            }
        }
        else if (heroLive && _hManual && _hPhase == HeroPhase.Connecting && now - _hPhaseAt >= 1200)
        {
            // After a user tap the autoplay is off, but a manual Connecting still finishes as On
            // after 1200 ms.
            SetHeroPhase(HeroPhase.On, now);
        }

        // Crossfade between the Off and On screenshots.
        if (_hFadeStart >= 0)
        {
            // The crossfade lasts 620 ms with fast-out-slow-in easing.
            double ft = Math.Clamp((now - _hFadeStart) / 620.0, 0, 1);
            double fadeTo = _hFadeTargetOn ? 1 : 0;
            _hFade = _hFadeFrom + (fadeTo - _hFadeFrom) * FastOutSlowIn(ft);
            if (ft >= 1) _hFadeStart = -1;
        }
        double fade = _hFade;
        // Off fades out over fade 0..0.6 and On fades in over 0.2..1, so both show in between; at
        // fade 0.4, Off is 0.33 and On is 0.25.
        HeroImgOff.Opacity = 1 - Math.Clamp(fade / 0.6, 0, 1);
        _heroOffS.ScaleX = _heroOffS.ScaleY = 1 + 0.03 * fade;
        HeroImgOn.Opacity = Math.Clamp((fade - 0.2) / 0.8, 0, 1);
        _heroOnS.ScaleX = _heroOnS.ScaleY = 0.97 + 0.03 * fade;

        // Toggle knob on a spring.
        if (_hKnobStart >= 0)
        {
            // The knob follows a spring in seconds and is snapped to its target after 0.7 s; the
            // -0.2..1.2 clamp lets the overshoot show.
            double kt = (now - _hKnobStart) / 1000.0;
            double knobTo = _hKnobTargetOn ? 1 : 0;
            _hKnob = _hKnobFrom + (knobTo - _hKnobFrom) * Spring(kt, 0.72, 20);
            if (kt > 0.7)
            {
                _hKnob = knobTo;
                _hKnobStart = -1;
            }
        }
        double knob = Math.Clamp(_hKnob, -0.2, 1.2);
        _knobT.X = 25 * knob;
        // The knob widens by up to 10% at mid-travel and returns to normal at both ends.
        _knobS.ScaleX = 1 + 0.1 * Math.Sin(Math.PI * Math.Clamp(knob, 0, 1));
        _knobS.ScaleY = 1;
        Avalonia.Media.Color trackCol = Lerp(Res("SwitchTrackOff"), Avalonia.Media.Color.Parse("#34C759"), Math.Clamp(knob, 0, 1));
        // A new brush is made only when the colour changes, not on every frame.
        if (HeroTrack.Background is not ISolidColorBrush trackBr || trackBr.Color != trackCol)
            HeroTrack.Background = new SolidColorBrush(trackCol);

        // ── Cue chip ──
        if (_hHintUntil >= 0 && now < _hHintUntil)
            SetCap("Это пример. Настоящая кнопка — на Главной", null, false);
        else if (_hPhase == HeroPhase.Connecting)
            SetCap(null, null, true);
        else if (_hPhase == HeroPhase.On && (_hManual || _hRest))
            SetCap("Так выглядит Главная с включённым VPN", null, false);
        else if (_hPhase == HeroPhase.On)
            SetCap(null, ("Интернет работает", true), false);
        else
            SetCap(null, ("Не подключено", false), false);
        // The spinner turns once per 900 ms about (5.5, 5.5) and is only advanced while
        // Connecting.
        if (_hPhase == HeroPhase.Connecting) { _spinR.CenterX = _spinR.CenterY = 5.5; _spinR.Angle = (now % 900) / 900.0 * 360; }
    }

    private void SetCap(string? small, (string Text, bool Ok)? main, bool connecting)
    {
        // The three caption layers are switched by opacity; text and brush are assigned only when
        // they differ, and a null main hides that line without clearing its text.
        HeroCapConnecting.Opacity = connecting ? 1 : 0;
        HeroCapSmall.Opacity = small != null ? 1 : 0;
        if (small != null && HeroCapSmall.Text != small) HeroCapSmall.Text = small;
        HeroCapMain.Opacity = main.HasValue ? 1 : 0;
        if (main is { } m)
        {
            if (HeroCapMain.Text != m.Text) HeroCapMain.Text = m.Text;
            Avalonia.Media.Color col = Res(m.Ok ? "StatusOk" : "OnbText2");
            if (HeroCapMain.Foreground is not ISolidColorBrush br || br.Color != col)
                HeroCapMain.Foreground = new SolidColorBrush(col);
        }
    }

    private void OnDemoToggle(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        // The event is marked handled even when ignored, so later handlers that check `e.Handled`,
        // such as `OnHeroAreaReleased`, skip this tap.
        e.Handled = true;
        if (_page != 0 || _finishing) return;
        var now = Now;
        _hManual = true;
        // Off goes to Connecting; Connecting or On goes back to Off.
        SetHeroPhase(_hPhase == HeroPhase.Off ? HeroPhase.Connecting : HeroPhase.Off, now);
        _hHintUntil = now + 3000;
        DemoToggleTapped?.Invoke();
        Nudge(0.04, now);
        // This resets the settled timestamp and `_nudgeSent` the same way a drag does.
        _settledAtMs = now;
        _nudgeSent = false;
    }

    private void ShowHint()
    {
        // The hint only applies to the hero page and lasts 3 s.
        if (_page == 0) _hHintUntil = Now + 3000;
    }

    private static void ApplyReveal(Control c, ScaleTransform? sc, TranslateTransform mv, double t, double start, double dy, double fromScale)
    {
        // Each element animates over half of the reveal span, beginning at `start`; it moves up
        // from `dy` and scales from `fromScale` to 1.
        double k = LinearOutSlowIn(Math.Clamp((t - start) / 0.5, 0, 1));
        c.Opacity = k;
        mv.Y = dy * (1 - k);
        if (sc != null)
        {
            double s = fromScale + (1 - fromScale) * k;
            sc.ScaleX = sc.ScaleY = s;
        }
    }

    // ──────────────────────────────────────────────────────────────
    //  STEP 2 — сортировка по двум дорожкам
    // ──────────────────────────────────────────────────────────────
    private void LayoutSorter()
    {
        double w = Sorter.Bounds.Width;
        // Before the first layout the width is 0, and the sizes are left alone.
        if (w <= 0) return;
        // Two lanes with a 12 px gap, and `_sourceX` centres a lane-wide chip; for w = 312 this
        // gives laneW 150, sourceX 81 and the right lane at 162.
        _laneW = (w - 12) / 2;
        _sourceX = (w - _laneW) / 2;
        LaneL.Width = _laneW;
        LaneL.Height = 202;
        Canvas.SetLeft(LaneL, 0);
        LaneR.Width = _laneW;
        LaneR.Height = 202;
        Canvas.SetLeft(LaneR, _laneW + 12);
        LaneHeadL.Width = _laneW;
        Canvas.SetLeft(LaneHeadL, 0);
        LaneHeadR.Width = _laneW;
        Canvas.SetLeft(LaneHeadR, _laneW + 12);
        foreach (Border chip in Chips()) chip.Width = _laneW;
        // Measuring with infinite size gives the pill's natural width for centring.
        SourcePill.Measure(Avalonia.Size.Infinity);
        Canvas.SetLeft(SourcePill, (w - SourcePill.DesiredSize.Width) / 2);
    }

    /// <summary>
    /// The order matters to `StepSmart`: even indices fly to the left lane and odd ones to the
    /// right, two per row.
    /// </summary>
    private Border[] Chips() => new[] { Chip0, Chip1, Chip2, Chip3, Chip4, Chip5 };

    private void ResetSmart()
    {
        for (int i = 0; i < 6; i++)
        {
            _flight[i] = 0;
            _flightStart[i] = -1;
        }
        _vanish = 1;
        _vanishStart = -1;
        _sRound = 0;
        _sStep = 0;
        _sPhaseAt = Now;
    }

    private void StepSmart(long now)
    {
        if (_page == 1 && _animStartMs < 0 && !_dragging)
        {
            long elapsed = now - _sPhaseAt;
            // The sequence waits 300 ms, launches the chips 360 ms apart for 700 ms flights, and
            // holds 2600 ms. It then fades everything out over 560 ms and restarts, and after one
            // repeat it stays on the held step.
            switch (_sStep)
            {
                case 0:
                    if (elapsed >= 300)
                    {
                        _sStep = 1;
                        _sPhaseAt = now;
                    }
                    break;
                case 1:
                    for (int i = 0; i < 6; i++)
                        if (_flightStart[i] < 0 && elapsed >= i * 360) _flightStart[i] = now;
                    // Chip 5 launches at 1800 ms, so the hold begins about 2500 ms into step 1.
                    if (_flightStart[5] >= 0 && now - _flightStart[5] >= 700)
                    {
                        _sStep = 2;
                        _sPhaseAt = now;
                    }
                    break;
                case 2:
                    if (_sRound < 1 && elapsed >= 2600)
                    {
                        _sStep = 3;
                        _vanishStart = now;
                        _sPhaseAt = now;
                    }
                    break;
                case 3:
                    if (elapsed >= 560)
                    {
                        _sRound++;
                        for (int i = 0; i < 6; i++)
                        {
                            _flight[i] = 0;
                            _flightStart[i] = -1;
                        }
                        _vanish = 1;
                        _vanishStart = -1;
                        _sStep = 0;
                        _sPhaseAt = now;
                    }
                    break;
            }
        }

        // `_vanish` falls from 1 to 0 over 560 ms.
        if (_vanishStart >= 0) _vanish = 1 - Math.Clamp((now - _vanishStart) / 560.0, 0, 1);

        double press = 0;
        var chips = Chips();
        for (int i = 0; i < 6; i++)
        {
            // A chip that has not launched keeps its stored progress, which is 0 after a reset.
            double t = _flightStart[i] >= 0 ? Math.Clamp((now - _flightStart[i]) / 700.0, 0, 1) : _flight[i];
            _flight[i] = t;
            // The source pill dips by up to 4% during the first quarter of any chip's flight.
            if (t > 0 && t < 0.25) press = Math.Max(press, Math.Sin(Math.PI * t / 0.25));
            bool left = i % 2 == 0;
            int row = i / 2;
            double laneX = left ? 0 : _laneW + 12;
            double travel = Bezier(0.2, 0, 0, 1, t);
            double ease = FastOutSlowIn(t);
            double x = _sourceX + (laneX - _sourceX) * travel;
            // The chip lands at y = 112 + 46·row with an 18 px upward arc mid-flight; row 2 ends
            // at 204.
            double y = (112 + 46 * row) * ease - 18 * Math.Sin(Math.PI * t);
            double land = Math.Clamp((t - 0.75) / 0.25, 0, 1);
            double scale = 0.82 + 0.18 * ease + 0.06 * Math.Sin(Math.PI * land);
            // The fade-out is staggered: chip 0 is gone when `_vanish` reaches 0.6, chip 5 when it
            // reaches 0.2.
            double keep = Math.Clamp((_vanish - (0.6 - 0.08 * i)) / 0.4, 0, 1);
            _chipT[i].X = x;
            _chipT[i].Y = y;
            _chipS[i].ScaleX = _chipS[i].ScaleY = scale;
            // A chip fades in over about the first 45% of its flight (t·2.2 reaches 1 at t ≈
            // 0.455).
            chips[i].Opacity = Math.Min(t * 2.2, 1) * keep;
        }
        _pillS.ScaleX = _pillS.ScaleY = 1 - 0.04 * press;
    }

    // ──────────────────────────────────────────────────────────────
    //  STEP 3 — чат поддержки
    // ──────────────────────────────────────────────────────────────
    private void ResetSupport()
    {
        _cStep = 0;
        _cStepAt = Now;
    }

    private void StepSupport(long now)
    {
        if (_page == 2 && _animStartMs < 0 && !_dragging)
        {
            long elapsed = now - _cStepAt;
            // The typing indicator shows for 1200 ms, then the reply; the second message follows
            // 1300 ms later.
            if (_cStep == 0 && elapsed >= 1200)
            {
                _cStep = 1;
                _cStepAt = now;
            }
            else if (_cStep == 1 && elapsed >= 1300)
            {
                _cStep = 2;
                _cStepAt = now;
            }
        }
        long age = now - _cStepAt;

        for (int i = 0; i < 3; i++)
        {
            // A 1200 ms triangle wave, offset 200 ms per dot, scales each dot between 0.5 and 1.
            double phase = (now + i * 200) % 1200 / 600.0;
            double tri = phase <= 1 ? phase : 2 - phase;
            double s = 0.5 + 0.5 * FastOutSlowIn(tri);
            _dotS[i].ScaleX = _dotS[i].ScaleY = s;
        }

        Msg1.Opacity = 1;
        _msg1S.ScaleX = _msg1S.ScaleY = 1;
        _msg1T.Y = 0;
        if (_cStep == 0)
        {
            Typing.Opacity = 1;
            Reply.Opacity = 0;
            Msg2.Opacity = 0;
            _replyS.ScaleX = _replyS.ScaleY = 0.9;
            return;
        }

        // In step 1 the typing dots vanish within 60 ms while the reply fades in over 200 ms and
        // springs up from 0.9.
        Typing.Opacity = _cStep == 1 ? Math.Clamp(1 - age / 60.0, 0, 1) : 0;
        Reply.Opacity = _cStep >= 2 ? 1 : Math.Clamp(age / 200.0, 0, 1);
        double replyScale = _cStep >= 2 ? 1 : 0.9 + 0.1 * Spring(age / 1000.0, 0.7, 24);
        _replyS.ScaleX = _replyS.ScaleY = replyScale;
        if (_cStep == 2)
        {
            // The second message rises 12 px over 320 ms and fades in over 240 ms.
            double rise = Math.Clamp(age / 320.0, 0, 1);
            Msg2.Opacity = Math.Clamp(age / 240.0, 0, 1);
            _msg2T.Y = 12 * (1 - FastOutSlowIn(rise));
            double msgScale = 0.9 + 0.1 * Spring(age / 1000.0, 0.7, 24);
            _msg2S.ScaleX = _msg2S.ScaleY = msgScale;
            return;
        }
        Msg2.Opacity = 0;
    }

    private Avalonia.Media.Color Res(string key)
    {
        // The lookup uses the current theme variant and falls back to gray when the key is missing
        // or is not a solid brush.
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is ISolidColorBrush brush)
            return brush.Color;
        return Avalonia.Media.Colors.Gray;
    }

    /// <summary>
    /// Each channel is interpolated and truncated by the byte cast; callers clamp t to 0..1.
    /// </summary>
    private static Avalonia.Media.Color Lerp(Avalonia.Media.Color a, Avalonia.Media.Color b, double t) =>
        Avalonia.Media.Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));

    private static double FastOutSlowIn(double t) => Bezier(0.4, 0, 0.2, 1, t);

    private static double LinearOutSlowIn(double t) => Bezier(0, 0, 0.2, 1, t);

    // Cubic bezier easing (0,0)-(x1,y1)-(x2,y2)-(1,1); solves for the curve parameter by bisection.
    private static double Bezier(double x1, double y1, double x2, double y2, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        // `u` starts at x as a guess, and bisection runs for at most 24 steps until x(u) is within
        // 0.0001. This works because every caller's control x values lie in 0..1, which makes x(u)
        // monotonic.
        double lo = 0, hi = 1, u = x;
        for (int i = 0; i < 24; i++)
        {
            double cx = 3 * (1 - u) * (1 - u) * u * x1 + 3 * (1 - u) * u * u * x2 + u * u * u;
            if (Math.Abs(cx - x) < 0.0001) break;
            if (cx < x) lo = u;
            else hi = u;
            u = (lo + hi) / 2;
        }
        return 3 * (1 - u) * (1 - u) * u * y1 + 3 * (1 - u) * u * u * y2 + u * u * u;
    }

    // Underdamped spring step response.
    private static double Spring(double t, double zeta, double w)
    {
        // t is in seconds. zeta must stay below 1 for `wd` to be real (callers use 0.7 and 0.72),
        // and the result overshoots 1 before settling there.
        if (t <= 0) return 0;
        double wd = w * Math.Sqrt(1 - zeta * zeta);
        return 1 - Math.Exp(-zeta * w * t) * (Math.Cos(wd * t) + zeta * w / wd * Math.Sin(wd * t));
    }

    private void OnFrame(object? sender, EventArgs e) => Frame();

    /// <summary>
    /// A lost capture ends the drag without the release logic, so no snap animation starts.
    /// </summary>
    private void OnPagerCaptureLost(object? sender, PointerCaptureLostEventArgs e) => _dragging = false;

    private void OnHeroAreaReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (!e.Handled) ShowHint();
    }

    private void OnSorterSizeChanged(object? sender, SizeChangedEventArgs e) => LayoutSorter();

    private void OnPagerSizeChanged(object? sender, SizeChangedEventArgs e) => FitIllustrations();

    private void OnCtaPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) => _ctaPressed = true;
}
