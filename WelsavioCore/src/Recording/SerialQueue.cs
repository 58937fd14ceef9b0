using System.Collections.Concurrent;

namespace Welsavio.Core.Recording;

/// <summary>
/// A serial work context: one background thread that runs queued work items in order, so
/// re-entrancy and races on the state it owns are structurally impossible.
///
/// An exception escaping a work item must never kill the consumer thread, or every
/// subsequent `Invoke` hangs forever; the consumer hands it to the error callback instead.
/// </summary>
public sealed class SerialQueue : IDisposable
{
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread _thread;
    private readonly Action<Exception> _onError;

    public SerialQueue(string name, Action<Exception>? onError = null)
    {
        // With no callback, failures from work items are dropped silently, but the thread keeps
        // running.
        _onError = onError ?? (_ => { });
        // A background thread, so a queue never disposed does not keep the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.Start();
    }

    /// <summary>True from inside a work item — lets `Invoke` run reentrant work inline instead of
    /// waiting on its own thread.</summary>
    public bool IsCurrent => Thread.CurrentThread == _thread;

    /// <summary>Queue work and return — never waits. Calling this after Dispose is a no-op and
    /// returns false.</summary>
    public bool Post(Action work)
    {
        try
        {
            _work.Add(work);
            return true;
        }
        catch (InvalidOperationException)
        {
            // Adding has completed: the owner is mid-Dispose or already disposed.
            return false;
        }
    }

    /// <summary>
    /// Queue work to run after <paramref name="delay"/> — a one-shot timer for backoffs and
    /// watchdogs. Cancellation is the handler's own liveness check, re-read at fire time on the
    /// queue. A timer firing after Dispose is the same silent no-op `Post` gives the caller.
    /// </summary>
    public void PostAfter(TimeSpan delay, Action work)
    {
        if (delay <= TimeSpan.Zero)
        {
            Post(work);
            return;
        }

        // The timer runs on the thread pool and re-enters through Post, so a delayed item still
        // runs on the queue thread, after anything queued before it fires.
        _ = Task.Delay(delay).ContinueWith(_ => Post(work), TaskScheduler.Default);
    }

    /// <summary>
    /// Run work on the queue and return its value, waiting for the result. Called from inside a
    /// work item, it runs the work inline rather than deadlocking.
    ///
    /// Throws <see cref="ObjectDisposedException"/> if the queue is already disposed and the
    /// work has not run: "the work never ran" must be a loud error, never a silent default.
    /// </summary>
    public T Invoke<T>(Func<T> work)
    {
        if (IsCurrent)
        {
            // Waiting on the queue from its own thread would block forever, since the item could
            // never be dequeued.
            return work();
        }

        // Asynchronous continuations keep the consumer thread from running the waiter's code
        // inside SetResult.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued = Post(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        });

        // If Post was dropped the task can never complete, so that hang becomes a throw. Work
        // queued before Dispose still runs, so its result wins.
        if (!queued)
        {
            throw new ObjectDisposedException("SerialQueue");
        }

        // Exceptions from the work are rethrown here unwrapped, not as AggregateException.
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Run everything already queued and wait — used where a caller needs the queue
    /// settled before reading state it doesn't own.</summary>
    public void Drain() => Invoke(() => true);

    private void Run()
    {
        // Ends once adding is completed and the remaining items have run, so Dispose drains rather
        // than discards.
        foreach (var item in _work.GetConsumingEnumerable())
        {
            try
            {
                item();
            }
            catch (Exception e)
            {
                _onError(e);
            }
        }
    }

    /// <summary>
    /// The thread is not joined; items already queued still run after this returns.
    /// </summary>
    public void Dispose() => _work.CompleteAdding();
}
