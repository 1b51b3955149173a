/*
 * Holds startup actions in a static list until the main window has painted, then runs them on the
 * UI dispatcher. Attach arms two release triggers: a pair of chained animation frames after
 * Opened, and a fallback timer. Whichever fires first calls Release, which posts RunUrgent for
 * order-0 steps and starts Pump, whose Step runs one remaining step per dispatcher turn. All state
 * lives in unsynchronized static fields shared by these methods.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Threading;

namespace TalriRia.Services;

/// <summary>
/// Paints the window before any subsystem is brought up.
///
/// Queued work is released once the window has rendered (two animation frames
/// after it opened) or, at the latest, after a short fixed delay. It then runs
/// in small chunks between frames. Every step is guarded so one failure cannot
/// take the rest of the initialization with it.
/// </summary>
public static class DeferredStartup
{
    // Queued with a priority; lower numbers run first.
    //   0  urgent   - run right after release
    //   10 ui       - user-facing, cheap
    //   50 services - real work
    //   100 warmup  - process-wide one-offs
    private static readonly List<(int Order, long Seq, string Name, Action Work)> _queue = new();
    /// <summary>
    /// Increments on every Enqueue and breaks ties, so steps with equal order run first-in
    /// first-out.
    /// </summary>
    private static long _seq;
    private static bool _begun;
    public const int OrderUrgent = 0, OrderUi = 10, OrderServices = 50, OrderWarmup = 100;

    /// <summary>
    /// Queue a step to run after the first frame. Steps run one at a time with a
    /// yield to the rendering loop between them, and the lower <paramref name="order"/>
    /// numbers always run first (FIFO within an order). New work queued before
    /// the release just waits its turn; nothing runs twice.
    /// </summary>
    public static void Enqueue(string name, Action work, int order = OrderServices)
    {
        // Before release the step only waits in the list. After release, an urgent step gets its
        // own post and other steps restart the pump if it has stopped.
        _queue.Add((order, _seq++, name, work));
        if (!_released) return;
        if (order <= 0) Dispatcher.UIThread.Post(RunUrgent, DispatcherPriority.Normal);
        else Pump();
    }

    // Upper bound for the release when no frame arrives earlier.
    private static readonly TimeSpan Fallback = TimeSpan.FromSeconds(3);

    private static bool _released;
    private static bool _pumping;
    private static bool _attached;
    private static bool _finished;

    /// <summary>
    /// Release the queue once <paramref name="window"/> can be rendered.
    /// Must run on the UI thread.
    /// </summary>
    public static void Attach(Window window)
    {
        if (_attached) return;
        _attached = true;

        // Release waits for the second of two chained frame callbacks after Opened; if requesting
        // a frame throws, the queue is released at once.
        window.Opened += (_, _) =>
        {
            try
            {
                window.RequestAnimationFrame(_ =>
                {
                    window.RequestAnimationFrame(_ => Release("frame2"));
                });
            }
            catch { Release("no_raf"); }
        };
        // Fires whether or not Opened ever arrives; Release ignores it if a frame got there first.
        DispatcherTimer.RunOnce(() => Release("fallback"), Fallback, DispatcherPriority.Background);
    }

    private static void Release(string reason)
    {
        // Later triggers find _released set and return, so the queue is released only once.
        if (_released) return;
        _released = true;
        // Normal outranks Background on the dispatcher, so urgent steps run before the first Step.
        Dispatcher.UIThread.Post(RunUrgent, DispatcherPriority.Normal);
        Pump();
    }

    // Runs all urgent steps in enqueue order.
    private static void RunUrgent()
    {
        while (true)
        {
            int best = -1;
            for (int i = 0; i < _queue.Count; i++)
                if (_queue[i].Order <= 0 && (best < 0 || _queue[i].Seq < _queue[best].Seq)) best = i;
            if (best < 0) return;
            var (order, _, name, work) = _queue[best];
            _queue.RemoveAt(best);
            Run(name, work);
        }
    }

    private static void Run(string name, Action work)
    {
        // A failure is logged and reported with the step name and exception type only; both
        // reports are wrapped themselves, so a failing logger cannot stop the queue.
        try { work(); }
        catch (Exception ex)
        {
            try { FileLogger.Instance.LogError("DeferredStartup", $"Deferred step '{name}' failed", ex); } catch { }
            try { ErrorReporter.Diag("deferred_startup_failed", name + ": " + ex.GetType().Name); } catch { }
        }
    }

    private static void Pump()
    {
        // At most one Step chain is in flight; _pumping is cleared only when Step finds the list
        // empty.
        if (_pumping) return;
        _pumping = true;
        Dispatcher.UIThread.Post(Step, DispatcherPriority.Background);
    }

    private static void Step()
    {
        // An empty list ends the chain; an Enqueue after release then calls Pump to start a new
        // one.
        if (_queue.Count == 0)
        {
            _pumping = false;
            if (!_finished)
            {
                _finished = true;
            }
            return;
        }
        if (!_begun)
        {
            _begun = true;
        }

        // Next pending step in priority order. Stable, so equal priorities
        // keep their enqueue order even while new items are being added.
        int best = 0;
        // Example: A(order 50, seq 0), B(10, 1), C(0, 2) and D(10, 3) run as C, B, D, A when only
        // Step drains them.
        for (int i = 1; i < _queue.Count; i++)
            if (_queue[i].Order < _queue[best].Order
                || (_queue[i].Order == _queue[best].Order && _queue[i].Seq < _queue[best].Seq)) best = i;
        var (order, _, name, work) = _queue[best];
        _queue.RemoveAt(best);

        try { Run(name, work); }
        finally
        {
            // One step per dispatcher turn, so clicks and renders get in between
            // instead of queuing behind the whole backlog.
            Dispatcher.UIThread.Post(Step, DispatcherPriority.Background);
        }
    }
}
