/*
 * Caps how many callers may run at once and queues the rest in arrival order, handing out slots as
 * they free up. A caller awaits `WaitAsync`, does its work, then must call `Release` exactly once.
 * Waiters can be cancelled while queued. `MoveFirst` lets a queued waiter jump ahead of the
 * others. All counters and the queue are guarded by one lock.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AgentJobVisibility.App.Services;

/// <summary>
/// Counted turnstile for Cooperative mode. It is deliberately not semaphore-shaped:
/// HIGH can move itself to the front of the line.
/// </summary>
public sealed class ReadGate
{
    private readonly object _lock = new();
    /// <summary>
    /// Queued turns, oldest first; `Admit` always takes from the front.
    /// </summary>
    private readonly LinkedList<TaskCompletionSource<bool>> _waiters = new();
    private int _running;
    private int _limit;

    /// <summary>
    /// Values below 1 are clamped, so 0 or -5 give a limit of 1.
    /// </summary>
    public ReadGate(int limit) => _limit = Math.Max(1, limit);

    public int Limit
    {
        get => _limit;
        set
        {
            lock (_lock)
            {
                _limit = Math.Max(1, value);
                // Raising the limit admits waiters right away: with limit 2, 2 running and 3
                // queued, setting 4 admits two. Lowering it never stops running callers; the count
                // drains through `Release`.
                Admit();
            }
        }
    }

    public int Running { get { lock (_lock) return _running; } }
    public int Waiting { get { lock (_lock) return _waiters.Count; } }

    public Task WaitAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        LinkedListNode<TaskCompletionSource<bool>>? node;
        TaskCompletionSource<bool> turn;
        lock (_lock)
        {
            // The fast path is refused while anyone is queued, so a newcomer cannot overtake
            // waiters.
            if (_running < _limit && _waiters.Count == 0)
            {
                _running++;
                return Task.CompletedTask;
            }

            // Continuations run asynchronously because `Admit` completes turns while holding the
            // lock.
            turn = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            node = _waiters.AddLast(turn);
        }

        if (ct.CanBeCanceled)
        {
            var registration = ct.Register(() =>
            {
                lock (_lock)
                {
                    // A detached node has already been admitted and holds a slot, so its task is
                    // left successful and the caller must still `Release`.
                    if (node.List is null)
                        return;
                    _waiters.Remove(node);
                }

                turn.TrySetCanceled(ct);
            });

            // Disposes the registration once the turn completes either way.
            _ = turn.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }

        return turn.Task;
    }

    /// <summary>
    /// Reorders only; nothing is admitted until the next `Release` or limit change. An unknown,
    /// admitted or cancelled task is ignored.
    /// </summary>
    public void MoveFirst(Task turn)
    {
        lock (_lock)
        {
            for (var node = _waiters.First; node is not null; node = node.Next)
            {
                if (!ReferenceEquals(node.Value.Task, turn))
                    continue;
                _waiters.Remove(node);
                _waiters.AddFirst(node);
                return;
            }
        }
    }

    public void Release()
    {
        lock (_lock)
        {
            // Extra releases cannot drive the count below zero.
            if (_running > 0)
                _running--;
            Admit();
        }
    }

    /// <summary>
    /// Caller must hold `_lock`.
    /// </summary>
    private void Admit()
    {
        while (_running < _limit && _waiters.First is { } node)
        {
            _waiters.RemoveFirst();
            _running++;
            node.Value.SetResult(true);
        }
    }
}
