/*
 * Runs delegates one at a time, in queue order, on a single background STA thread, and returns
 * their results as tasks. The thread starts on first use and lives as long as the process.
 */
using System.Collections.Concurrent;

namespace PrintSplitter.WindowsPrinting;

internal static class SystemPrintingSta
{
    private static readonly BlockingCollection<Action> Queue = [];
    private static readonly Thread Worker = StartWorker();

    private static Thread StartWorker()
    {
        var thread = new Thread(() =>
        {
            // Every queued item catches its own exceptions, so a failing action never ends this
            // loop.
            foreach (var work in Queue.GetConsumingEnumerable()) work();
        })
        { Name = "PrintSplitter.SystemPrinting.STA", IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    public static Task<T> RunAsync<T>(Func<T> action, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<T>(cancellationToken);
        // Reading the static field makes sure the worker thread has started before any work is
        // queued.
        _ = Worker;
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Queue.Add(() =>
        {
            try
            {
                // Checked again when the item runs, so work cancelled while still queued never
                // executes. A running action is not interrupted.
                cancellationToken.ThrowIfCancellationRequested();
                completion.SetResult(action());
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
            }
            catch (Exception ex) { completion.TrySetException(ex); }
        });
        return completion.Task;
    }
}
