/*
 * A render-priority DispatcherTimer calls Frame about every 16 ms, and Frame derives every
 * animated property from the stopwatch time wrapped into one 7.6 s loop. Because of this, each
 * frame depends only on the time, apart from the cached toggle point and the last on/off state.
 * Attaching to the visual tree restarts the clock and timer, and detaching stops both. SetOn swaps
 * the screenshot and the status only when the state really changes. A theme change clears that
 * cached state so the next frame reloads the image.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using TalriRia.Converters;

namespace TalriRia.Views
{
    public partial class WidgetNewsScene : UserControl
    {
        // Demo scene of the desktop widget; pure motion timeline, loops every 7.6 s.
        //   0.00–0.70  widget eases in (translateY 36→0, opacity 0→1, ease-out 3)
        //   0.80–1.00  cursor fades in, 0.90–1.90 it eases over to the toggle
        //   1.95–2.15  click press + release; knob slides 2.05–2.30, traffic counts up from 2.30
        //   2.90–3.60  cursor eases away and fades out
        //   6.90–7.50  widget fades out, traffic drops back to 0 B
        private const double LoopMs = 7600;
        private readonly DispatcherTimer _tick;
        private readonly Stopwatch _clock = new();
        private readonly TranslateTransform _widgetT = new();
        private readonly TranslateTransform _knobT = new();
        private readonly ScaleTransform _cursorS = new();
        /// <summary>
        /// Pointer target in SceneRoot coordinates, sampled once per cycle and valid only while
        /// _toggleKnown is true.
        /// </summary>
        private Point _toggleAt;
        private bool _toggleKnown;
        /// <summary>
        /// Null means nothing is shown yet or the theme changed, which forces SetOn to rebuild
        /// everything.
        /// </summary>
        private bool? _shownOn;
        private static readonly IBrush Green = new SolidColorBrush(Color.Parse("#34C759"));
        private static readonly IBrush Gray = new SolidColorBrush(Color.Parse("#8E8E93"));
        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public WidgetNewsScene()
        {
            InitializeComponent();
            WidgetHost.RenderTransform = _widgetT;
            Knob.RenderTransform = _knobT;
            MouseCursor.RenderTransform = _cursorS;
            // Scaling from the top-left keeps the tip at M0,0 still, so the press shrinks the
            // pointer toward its point.
            MouseCursor.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
            _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(16),
                DispatcherPriority.Render, (_, _) => Frame());
            AttachedToVisualTree += (_, _) => { _clock.Restart(); _tick.Start(); };
            DetachedFromVisualTree += (_, _) => { _tick.Stop(); _clock.Stop(); };
            ActualThemeVariantChanged += (_, _) => _shownOn = null;
            // Draws the off state and the first frame so the control is not blank before the timer
            // fires.
            SetOn(false);
            Frame();
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
        /// <summary>
        /// Requires to &gt; from. For example, Phase(1400, 900, 1900) = 0.5, and any time outside
        /// the range clamps to 0 or 1.
        /// </summary>
        private static double Phase(double t, double from, double to) => Clamp01((t - from) / (to - from));
        private static double EaseOut(double p) => 1 - Math.Pow(1 - p, 3);
        private static double EaseInOut(double p) => p < 0.5 ? 4 * p * p * p : 1 - Math.Pow(-2 * p + 2, 3) / 2;

        private void Frame()
        {
            // A hidden scene keeps restarting the clock, so the clip begins from its start once
            // visible again.
            if (!IsEffectivelyVisible) { _clock.Restart(); return; }
            var ms = _clock.Elapsed.TotalMilliseconds % LoopMs;

            // widget: eases in at the start, fades out at the end of the cycle
            var appear = EaseOut(Phase(ms, 0, 700));
            var exit = Phase(ms, 6900, 7500);
            _widgetT.Y = (1 - appear) * 36;
            WidgetHost.Opacity = appear * (1 - exit);

            // After 700 ms the widget's slide-in is finished, so the sampled point matches where
            // the toggle rests. The point is stored only when TranslatePoint yields one.
            if (ms >= 700 && !_toggleKnown)
            {
                // sample the toggle where the cursor heads to (widget is still + not animating)
                if (Toggle.TranslatePoint(
                    new Point(Toggle.Bounds.Width * 0.3, Toggle.Bounds.Height * 0.55), SceneRoot) is { } p)
                {
                    _toggleAt = p;
                    _toggleKnown = true;
                }
            }
            // Clearing the point during each cycle's entrance makes every loop resample it after
            // any layout change.
            if (ms < 700) _toggleKnown = false;
            var start = new Point(Bounds.Width * 0.3, Bounds.Height * 0.62);
            var end = new Point(Bounds.Width * 0.55, Bounds.Height * 0.95);
            var target = _toggleKnown ? _toggleAt : start;
            var g1 = EaseInOut(Phase(ms, 900, 1900));
            var g2 = EaseInOut(Phase(ms, 2900, 3600));
            // g1 carries the pointer from start to target and g2 from target to end. At 1400 ms,
            // g1 = 0.5 and g2 = 0, so the pointer is halfway to the toggle. Until a point is
            // sampled, target equals start and the pointer stays put.
            var x = start.X + (target.X - start.X) * g1 + (end.X - target.X) * g2;
            var y = start.Y + (target.Y - start.Y) * g1 + (end.Y - target.Y) * g2;
            Canvas.SetLeft(MouseCursor, x);
            Canvas.SetTop(MouseCursor, y);
            MouseCursor.Opacity = Phase(ms, 800, 1000) * (1 - Phase(ms, 3300, 3600));

            // click press + release (1.95–2.15 s), toggle travel 2.05–2.30 s
            var d = Phase(ms, 1950, 2150);
            // A triangle from 0 up to 1 at 2050 ms and back to 0, giving a minimum scale of 0.85.
            var dn = d < 0.5 ? d * 2 : (1 - d) * 2;
            _cursorS.ScaleX = _cursorS.ScaleY = 1 - 0.15 * dn;
            var t = EaseInOut(Phase(ms, 2050, 2300));
            // Travel is 62 − 30 − 3·2 = 26, the space left after the knob's margins.
            _knobT.X = t * (Toggle.Bounds.Width - Knob.Bounds.Width - 6);
            TrackOn.Opacity = t;
            // SetOn returns early on repeats, so the image reloads only twice per loop.
            SetOn(ms >= 2150 && ms < 7500);

            // traffic counts up once switched on
            var live = Phase(ms, 2300, 6400);
            // At 6400 ms the texts reach 84,60 and 40,80 КиБ and hold there until the loop wraps
            // below 2300 ms.
            DownText.Text = ms < 2300 ? "0 Б" : Kib(3.2 + live * 81.4);
            UpText.Text = ms < 2300 ? "0 Б" : Kib(1.1 + live * 39.7);
        }

        /// <summary>
        /// The ru-RU culture gives a decimal comma, so 84.6 becomes "84,60 КиБ".
        /// </summary>
        private static string Kib(double v) => v.ToString("0.00", Ru) + " КиБ";

        private void SetOn(bool on)
        {
            if (_shownOn == on) return;
            _shownOn = on;
            // The converter receives [on, theme], and a result that is not an IImage leaves Source
            // null.
            SceneImage.Source = WidgetSceneConverter.Instance.Convert(
                new System.Collections.Generic.List<object> { on, ActualThemeVariant },
                typeof(IImage), null, CultureInfo.InvariantCulture) as IImage;
            StatusText.Text = on ? "Интернет работает" : "Не подключено";
            StatusText.Foreground = on ? Green : Gray;
            StatusDot.Fill = on ? Green : Gray;
        }
    }
}
