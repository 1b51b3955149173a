using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Diagnostics;

namespace TalriRia.Behaviors;

public class SmoothWheel
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<SmoothWheel, ScrollViewer, bool>("Enabled", false);

    private const double PixelsPerNotch = 50;
    private const double Tau = 0.08;
    private const double SettleEpsilon = 0.5;

    private static ScrollViewer? _sv;
    private static double _current;
    private static double _target;
    private static long _lastFrameTs;

    private SmoothWheel() { }

    public static void SetEnabled(ScrollViewer o, bool value) => o.SetValue(EnabledProperty, value);
    public static bool GetEnabled(ScrollViewer o) => o.GetValue(EnabledProperty);

    static SmoothWheel()
    {
        EnabledProperty.Changed.AddClassHandler<ScrollViewer>((sv, e) =>
        {
            sv.RemoveHandler(InputElement.PointerWheelChangedEvent, OnWheel);
            if (e.NewValue is true)
                sv.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        });
    }

    private static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv || e.Handled) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.Delta.Y == 0) return;

        // Only take the gesture when this ScrollViewer is the first scrollable one between the source
        // and itself that still has room in the wheel direction.
        if (FindWheelOwner(e.Source as Visual, sv, e.Delta.Y) != sv)
            return;

        double max = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
        if (_sv != sv)
        {
            _sv = sv;
            _current = _target = sv.Offset.Y;
            _lastFrameTs = Stopwatch.GetTimestamp();
            TopLevel.GetTopLevel(sv)?.RequestAnimationFrame(Frame);
        }
        _target = Math.Clamp(_target - e.Delta.Y * PixelsPerNotch, 0, max);
        e.Handled = true;
    }

    // Wheel chains like CSS scroll-chaining: if the pointed-at panel can't move in the wheel direction
    // (e.g. a log list pinned to its end), the nearest ancestor that can move takes the gesture.
    private static ScrollViewer? FindWheelOwner(Visual? source, ScrollViewer outer, double deltaY)
    {
        for (Visual? v = source; v != null; v = v.GetVisualParent())
        {
            if (v is ScrollViewer sv && GetEnabled(sv) && sv.IsEffectivelyVisible)
            {
                double max = sv.Extent.Height - sv.Viewport.Height;
                bool hasRoom = deltaY > 0 ? sv.Offset.Y > SettleEpsilon : sv.Offset.Y < max - SettleEpsilon;
                if (max > SettleEpsilon && hasRoom)
                    return sv;
            }
            if (v == outer)
                break;
        }
        return null;
    }

    private static void Frame(TimeSpan _)
    {
        var sv = _sv;
        if (sv == null) return;
        if (!sv.IsAttachedToVisualTree()) { _sv = null; return; }

        // External offset change (keyboard, scrollbar drag) → adopt it rather than fight it.
        if (Math.Abs(sv.Offset.Y - _current) > 2)
        {
            _sv = null;
            return;
        }

        long now = Stopwatch.GetTimestamp();
        double dt = Math.Min((double)(now - _lastFrameTs) / Stopwatch.Frequency, 0.05);
        _lastFrameTs = now;

        double max = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
        _target = Math.Clamp(_target, 0, max);
        double diff = _target - _current;
        if (Math.Abs(diff) < SettleEpsilon)
        {
            _current = _target;
            sv.Offset = new Vector(sv.Offset.X, _current);
            _sv = null; // settle; wheel handler restarts the loop.
            return;
        }

        _current += diff * (1 - Math.Exp(-dt / Tau));
        sv.Offset = new Vector(sv.Offset.X, _current);
        TopLevel.GetTopLevel(sv)?.RequestAnimationFrame(Frame);
    }
}
