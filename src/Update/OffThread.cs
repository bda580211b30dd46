namespace VelriVio.Launcher.Core.Update;

/// <summary>Runs a work delegate on a dedicated background thread (not the shared task pool) and awaits it with a timeout. Returns (false, default) on timeout; work exceptions fault the task.</summary>
public static class OffThread
{
    public static Task<T> Start<T>(Func<T> work, string name)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Without this flag, continuations of awaiters would run inline on the worker thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                tcs.SetResult(work());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if the work hangs.
            IsBackground = true,
            Name = name,
        }.Start();
        return tcs.Task;
    }

    public static async Task<(bool Completed, T? Value)> WaitAsync<T>(Task<T> task, TimeSpan timeout)
    {
        try
        {
            // On timeout the work keeps running; its later result or exception is simply dropped.
            var value = await task.WaitAsync(timeout).ConfigureAwait(false);
            return (true, value);
        }
        catch (TimeoutException)
        {
            return (false, default);
        }
    }

    /// <summary>Blocking variant for non-async contexts: waits for the task or returns false on timeout.</summary>
    public static (bool Completed, T? Value) Wait<T>(Task<T> task, TimeSpan timeout)
    {
        // A faulted task makes Wait throw an AggregateException instead of returning false.
        if (!task.Wait(timeout))
            return (false, default);
        return (true, task.Result);
    }
}
