using PmsCollector.Core.Upload;

namespace PmsCollector.Flow;

/// <summary>
/// Holds what the server has ordered, so a sampler waiting on a longer cadence does not wait a
/// whole interval to learn it has been asked to stop.
///
/// A command that a waiting sampler takes is acknowledged at once; a stop that finds nobody
/// waiting is held until it is taken; anything else is acknowledged where it stands. The caller's
/// next beat carries the acks up.
/// </summary>
internal sealed class CommandInbox
{
    private readonly object _lock = new();
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly List<string> _acks = [];
    private RunCommand? _pendingStop;
    private TaskCompletionSource<RunCommand>? _waiter;

    /// <summary>
    /// Take the poll's commands. Any command wakes whoever is waiting; otherwise a stop waits its
    /// turn - a second stop for the same session has nothing to stop. Anything else has no live
    /// holder and is acknowledged where it stands, so it cannot be delivered late.
    /// </summary>
    public void Offer(IEnumerable<RunCommand>? commands)
    {
        if (commands is null) return;
        foreach (RunCommand c in commands)
        {
            TaskCompletionSource<RunCommand>? waiter = null;
            lock (_lock)
            {
                // ONCE, EVER. A poll whose request went out before the ack this inbox still
                // holds comes straight back, and a repeated stop must not stop the machine again.
                if (!_seen.Add(c.Id)) continue;

                // A waiter whose task already finished, for instance by cancellation, counts as
                // nobody waiting.
                if (_waiter is { Task.IsCompleted: false })
                {
                    waiter = _waiter; _waiter = null; _acks.Add(c.Id);
                }
                else if (c.Kind == "stop")
                {
                    // A session stops once, and a stop that arrives before the sampler has
                    // looked is remembered until it is taken; a second one is only acknowledged.
                    if (_pendingStop is null) _pendingStop = c;
                    else _acks.Add(c.Id);
                }
                else _acks.Add(c.Id);
            }
            // Completed outside the lock; continuations also run asynchronously, so no caller code
            // runs while the lock is held.
            waiter?.TrySetResult(c);
        }
    }

    /// <summary>
    /// The next command that matters: a held stop taken at once, otherwise whatever the next
    /// poll brings. Cancellation just ends the wait - nothing was ordered.
    /// </summary>
    public Task<RunCommand> WaitForAsync(CancellationToken ct)
    {
        TaskCompletionSource<RunCommand> tcs;
        lock (_lock)
        {
            // A held stop is taken before any new wait, so a stop that arrived early is never
            // missed.
            if (_pendingStop is { } c)
            {
                _pendingStop = null;
                _acks.Add(c.Id);
                return Task.FromResult(c);
            }
            tcs = new TaskCompletionSource<RunCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A new wait replaces any earlier waiter; only the latest one is woken.
            _waiter = tcs;
            var registration = ct.Register(() =>
            {
                // The identity check keeps a cancellation from clearing a newer waiter that
                // replaced this one.
                lock (_lock) { if (_waiter == tcs) _waiter = null; }
                tcs.TrySetCanceled(ct);
            });
            // Released once the wait ends either way, so a long-lived token does not gather them.
            tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }
        return tcs.Task;
    }

    /// <summary>The held stop, for a caller that checks between sleeps rather than waiting.</summary>
    public bool TryTakeStop()
    {
        lock (_lock)
        {
            if (_pendingStop is not { } c) return false;
            _pendingStop = null;
            _acks.Add(c.Id);
            return true;
        }
    }

    /// <summary>Acknowledgements for the caller's next beat, which carries them up and lets the
    /// server drop the orders.</summary>
    public List<string> DrainAcks()
    {
        // Copy then clear under one lock, so an ack added concurrently lands either in this batch
        // or the next, never lost.
        lock (_lock) { var ids = _acks.ToList(); _acks.Clear(); return ids; }
    }
}
