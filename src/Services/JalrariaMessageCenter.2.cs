/*
 * Keeps one dialog spec as Current and a queue of waiting specs ordered by descending Priority,
 * with all changes made under a single lock. Show ignores specs that SameAs matches against the
 * current or any queued spec. It makes a spec current when none is, and otherwise queues it.
 * DismissCurrent promotes the queue head. CurrentChanged is raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using TalriRia.Models;

namespace TalriRia.Services;

/// <summary>
/// Приоритетная очередь юзер-сообщений.
/// Потокобезопасна. MainWindow подписывается на <see cref="CurrentChanged"/>.
/// </summary>
public sealed class JalrariaMessageCenter
{
    private readonly object _lock = new();
    private readonly LinkedList<JalrariaDialogSpec> _queue = new();

    /// <summary>Текущий показываемый диалог (null = нет).</summary>
    public JalrariaDialogSpec? Current { get; private set; }

    /// <summary>Стригерится при смене Current.</summary>
    public event Action? CurrentChanged;

    public void Show(JalrariaDialogSpec spec)
    {
        bool changed = false;
        lock (_lock)
        {
            // Дедуп: текущий / очередь
            if (Current != null && Current.SameAs(spec)) return;
            foreach (var q in _queue) if (q.SameAs(spec)) return;

            if (Current == null)
            {
                Current = spec;
                changed = true;
            }
            else
            {
                // Ищем первую позицию где priority ниже
                var node = _queue.First;
                // The loop stops at the first entry with strictly lower priority. For example,
                // with queued priorities 5, 3, 3, 1, a new 3 goes before the 1, after the existing
                // 3s, so equal priorities stay first-in first-out. A higher-priority spec never
                // replaces Current; it waits at the front.
                for (; node != null && node.Value.Priority >= spec.Priority; node = node.Next) { }
                if (node != null) _queue.AddBefore(node, spec);
                else _queue.AddLast(spec);
            }
        }
        if (changed) CurrentChanged?.Invoke();
    }

    public void DismissCurrent()
    {
        lock (_lock)
        {
            if (_queue.First is { } first)
            {
                Current = first.Value;
                _queue.RemoveFirst();
            }
            else
            {
                Current = null;
            }
        }
        // Raised even when Current was already null and nothing changed.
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
