/*
 * Holds one visible proactive message and a queue of waiting ones ordered by priority, all changed
 * under one lock. Show either displays a spec at once or queues it, ignoring duplicates;
 * DismissCurrent advances to the next spec and ClearAll empties everything. CurrentChanged is
 * raised only after the lock is released.
 */
using TalriRia.Models;

namespace TalriRia.Services;

/// <summary>
/// One proactive-message surface. The host renders <see cref="Current"/> as a
/// floating bubble; <see cref="DismissCurrent"/> promotes the next queued spec.
/// </summary>
public sealed class JalrariaMessageCenter
{
    private readonly object _lock = new();
    private readonly LinkedList<JalrariaDialogSpec> _queue = new();

    /// <summary>The message currently shown in the bubble, or null.</summary>
    public JalrariaDialogSpec? Current { get; private set; }

    public event Action? CurrentChanged;

    public void Show(JalrariaDialogSpec spec)
    {
        bool promoted = false;
        lock (_lock)
        {
            // A spec is dropped when SameAs matches the shown spec or any queued one.
            if (Current != null && Current.SameAs(spec)) return;
            foreach (var q in _queue) if (q.SameAs(spec)) return;

            if (Current == null)
            {
                Current = spec;
                promoted = true;
            }
            else
            {
                // Insert before the first queued spec with a lower priority;
                // equal priorities keep their arrival order.
                var node = _queue.First;
                while (node != null && node.Value.Priority >= spec.Priority) node = node.Next;
                // Higher priority numbers go nearer the front. Example: queued priorities 5, 3, 3
                // and a new 4 lands before the first 3, while a new 3 goes last. A queued spec
                // never displaces Current, however high its priority.
                if (node != null) _queue.AddBefore(node, spec);
                else _queue.AddLast(spec);
            }
        }
        // Queuing behind a visible message raises no event; only a change of Current does.
        if (promoted) CurrentChanged?.Invoke();
    }

    /// <summary>Dismiss the current message and promote the next one, if any.</summary>
    public void DismissCurrent()
    {
        lock (_lock)
        {
            if (_queue.First != null)
            {
                Current = _queue.First.Value;
                _queue.RemoveFirst();
            }
            else
            {
                Current = null;
            }
        }
        // Raised even when nothing was shown and the queue was already empty.
        CurrentChanged?.Invoke();
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            _queue.Clear();
            Current = null;
        }
        CurrentChanged?.Invoke();
    }
}
