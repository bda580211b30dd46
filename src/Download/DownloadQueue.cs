/*
 * Runs download jobs one at a time through a supplied work delegate and keeps each job's state,
 * stage, fraction and transfer snapshot under one lock. Public calls change state under the lock,
 * then raise Changed and call Pump, which starts the first Queued job only when none is Running
 * and the queue is not held. Each run gets its own CancellationTokenSource, and RunAsync writes
 * results back only while the job still holds that source. When a run ends, Pump starts the next
 * job.
 */
using VelriVio.Launcher.Core.Launch;

namespace VelriVio.Launcher.Core.Download;

public sealed class QueueJob(string id, string name)
{
    public string Id { get; } = id;
    public string Name { get; } = name;

    public QueueState State { get; internal set; }
    public string? Stage { get; internal set; }
    public double? Fraction { get; internal set; }
    public TransferSnapshot? Transfer { get; internal set; }
    public Exception? Error { get; internal set; }

    /// <summary>
    /// Marks a job that Hold paused rather than the user, so Release requeues only these.
    /// </summary>
    internal bool HeldByPlay { get; set; }
    /// <summary>
    /// The current run's source; comparing against it tells a live run from a stale one.
    /// </summary>
    internal CancellationTokenSource? Cts { get; set; }

    /// <summary>
    /// Done, Failed and Cancelled count as finished: Enqueue restarts them and ClearFinished
    /// removes them.
    /// </summary>
    public bool IsActive => State is QueueState.Queued or QueueState.Running or QueueState.Paused;
}

public sealed class DownloadQueue
{
    private readonly Func<QueueJob, IProgress<PlayProgress>, CancellationToken, Task> _work;
    private readonly object _gate = new();
    private readonly List<QueueJob> _jobs = [];
    private bool _held;

    public DownloadQueue(Func<QueueJob, IProgress<PlayProgress>, CancellationToken, Task> work) => _work = work;

    public event Action? Changed;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the queue changes.
    /// </summary>
    public IReadOnlyList<QueueJob> Jobs { get { lock (_gate) return [.. _jobs]; } }
    public bool IsHeld { get { lock (_gate) return _held; } }
    public QueueJob? Running { get { lock (_gate) return _jobs.FirstOrDefault(j => j.State == QueueState.Running); } }
    public QueueJob? Find(string id) { lock (_gate) return _jobs.FirstOrDefault(j => j.Id == id); }
    public int ActiveCount { get { lock (_gate) return _jobs.Count(j => j.IsActive); } }

    public QueueJob Enqueue(string id, string name)
    {
        QueueJob job;
        lock (_gate)
        {
            // A job with the same id is reused and keeps its first name. An active job is left as
            // it is, and a finished one is reset to Queued.
            job = _jobs.FirstOrDefault(j => j.Id == id) ?? Add(new QueueJob(id, name));
            if (!job.IsActive)
                Reset(job);
        }
        Notify();
        Pump();
        return job;
    }

    private QueueJob Add(QueueJob j) { _jobs.Add(j); return j; }

    // A fresh attempt does not open straight back on its old error.
    private static void Reset(QueueJob j)
    {
        j.State = QueueState.Queued;
        j.Error = null;
        j.Stage = null;
        j.Transfer = null;
        j.HeldByPlay = false;
    }

    public void Pause(string id)
    {
        lock (_gate)
        {
            if (_jobs.FirstOrDefault(j => j.Id == id) is not { } job || job.State is not (QueueState.Queued or QueueState.Running))
                return;
            job.State = QueueState.Paused;
            job.HeldByPlay = false;
            // State is set before cancelling, so RunAsync sees the job is no longer Running and
            // does not overwrite it.
            job.Cts?.Cancel();
        }
        Notify();
        Pump();
    }

    public void Resume(string id)
    {
        lock (_gate)
        {
            // Only Paused, Failed and Cancelled jobs restart here; Done stays done, though Enqueue
            // can rerun it.
            if (_jobs.FirstOrDefault(j => j.Id == id) is not { } job || job.State is (QueueState.Queued or QueueState.Running or QueueState.Done))
                return;
            Reset(job);
        }
        Notify();
        Pump();
    }

    public void Cancel(string id)
    {
        lock (_gate)
        {
            if (_jobs.FirstOrDefault(j => j.Id == id) is not { } job || !job.IsActive)
                return;
            job.State = QueueState.Cancelled;
            job.HeldByPlay = false;
            job.Cts?.Cancel();
        }
        Notify();
        Pump();
    }

    public void PauseAll()
    {
        // Pauses from a snapshot, so each Pause takes the lock and notifies separately.
        foreach (var job in Jobs.Where(j => j.State is QueueState.Queued or QueueState.Running))
            Pause(job.Id);
    }

    public void ClearFinished()
    {
        // No Pump follows, since removing finished jobs makes nothing new runnable.
        lock (_gate) _jobs.RemoveAll(j => !j.IsActive);
        Notify();
    }

    /// Yields the queue to a launch: a running job stops at its next part, a paused one keeps its place.
    public void Hold()
    {
        lock (_gate)
        {
            // While held, Pump starts nothing, including Queued jobs.
            _held = true;
            foreach (var job in _jobs.Where(j => j.State == QueueState.Running))
            {
                job.State = QueueState.Paused;
                job.HeldByPlay = true;
                job.Cts?.Cancel();
            }
        }
        Notify();
    }

    public void Release()
    {
        lock (_gate)
        {
            _held = false;
            // Jobs the user paused stay Paused; only jobs that Hold paused return to Queued.
            foreach (var job in _jobs.Where(j => j.HeldByPlay && j.State == QueueState.Paused))
                Reset(job);
        }
        Notify();
        Pump();
    }

    private void Pump()
    {
        QueueJob job;
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_held || _jobs.Any(j => j.State == QueueState.Running))
                return;
            // Picks in list order, so a requeued job keeps its original place.
            if (_jobs.FirstOrDefault(j => j.State == QueueState.Queued) is not { } next)
                return;
            job = next;
            job.State = QueueState.Running;
            job.Fraction = null;
            job.Stage = null;
            job.Transfer = null;
            // The new source makes any earlier run of this job stale, because its callbacks
            // compare against job.Cts.
            job.Cts = cts = new CancellationTokenSource();
        }
        Notify();
        // Not awaited; RunAsync handles its own failures and calls Pump when it ends.
        _ = RunAsync(job, cts);
    }

    private async Task RunAsync(QueueJob job, CancellationTokenSource cts)
    {
        var progress = new InlineProgress(p =>
        {
            lock (_gate)
            {
                // Drops progress from a stale run after a pause and restart.
                if (!ReferenceEquals(job.Cts, cts))
                    return;
                job.Stage = p.Stage;
                job.Fraction = p.Fraction;
                job.Transfer = p.Transfer;
            }
            Notify();
        });

        try
        {
            // If the token is already cancelled, Task.Run never starts the work and throws
            // OperationCanceledException, which the first catch takes.
            await Task.Run(() => _work(job, progress, cts.Token), cts.Token);
            // A stale run (paused, then resumed as a newer run) leaves the newer run's state alone.
            lock (_gate)
                if (job.State == QueueState.Running && ReferenceEquals(job.Cts, cts))
                {
                    job.State = QueueState.Done;
                    job.Fraction = 1;
                    job.Transfer = null;
                }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Paused or cancelled: state already set by the caller.
        }
        catch (Exception ex)
        {
            // An OperationCanceledException not from this run's source lands here and marks the
            // job Failed while this run is still its current one.
            lock (_gate)
                if (job.State == QueueState.Running && ReferenceEquals(job.Cts, cts))
                {
                    job.State = QueueState.Failed;
                    job.Error = ex;
                }
        }
        finally
        {
            lock (_gate)
                if (ReferenceEquals(job.Cts, cts))
                    job.Cts = null;
            cts.Dispose();
        }
        Notify();
        Pump();
    }

    private void Notify()
    {
        // Handler exceptions are swallowed so a failing subscriber cannot break a state change or
        // a run's completion.
        try { Changed?.Invoke(); } catch { }
    }

    private sealed class InlineProgress(Action<PlayProgress> f) : IProgress<PlayProgress>
    {
        /// <summary>
        /// Calls the callback synchronously on the reporting thread rather than posting it
        /// elsewhere.
        /// </summary>
        public void Report(PlayProgress value) => f(value);
    }
}
