/*
 * Coordinates application close. The first RequestCloseAsync suspends new submissions and starts
 * one shared pause-and-drain task, and each call then waits on that task only up to its timeout. A
 * timeout keeps the suspension and the task, so a later call goes on waiting on the same drain.
 * Cancellation or ReturnToApplication releases the suspension and bumps _generation, so a drain
 * still pausing gives up. _admission guards the suspension, drain task and generation together.
 */
using PrintSplitter.Application;

namespace PrintSplitter.App.Services;

/// <summary>
/// Stopped: pending work paused and drained, exit allowed. Waiting: the observation timed out with
/// submissions still suspended. Returned: the close was given up. Busy: another observation runs.
/// Blocked: the drain failed or refused exit.
/// </summary>
public enum PrintShutdownState { Stopped, Waiting, Returned, Busy, Blocked }

/// <summary>Time-limited observer for application close; it never assumes physical printer acceptance.</summary>
public sealed class PrintShutdownCoordinator
{
    private readonly IPrintShutdownParticipant _participant;
    private readonly Func<Task> _pausePending;
    private readonly object _admission = new();
    private IDisposable? _suspension;
    private Task<PrintShutdownState>? _drain;
    /// <summary>
    /// This is 1 while RequestCloseAsync or ReturnToApplication runs, and a concurrent caller gets
    /// Busy or an exception instead of blocking.
    /// </summary>
    private int _waiting;
    /// <summary>
    /// Each release increments this, and a drain started under an older value returns Returned
    /// after its pause.
    /// </summary>
    private long _generation;

    public PrintShutdownCoordinator(IPrintShutdownParticipant participant, Func<Task> pausePending)
    {
        _participant = participant;
        _pausePending = pausePending;
    }

    /// <summary>Waits for pending work to pause and then for the active execution, if any, to finish.</summary>
    public static async Task AwaitBusinessCheckpointAsync(Func<Task> pausePending, Task? activeExecution)
    {
        // The active execution is awaited only after the pause completes, and a null execution
        // means only the pause is awaited.
        await pausePending();
        if (activeExecution is not null)
            await activeExecution;
    }

    public async Task<PrintShutdownState> RequestCloseAsync(
        TimeSpan observationTimeout,
        CancellationToken cancellationToken = default)
    {
        if (observationTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(observationTimeout));

        // Only one close observation at a time per coordinator.
        if (Interlocked.CompareExchange(ref _waiting, 1, 0) != 0)
            return PrintShutdownState.Busy;
        try
        {
            // An already-cancelled call goes straight to the cancellation handler, which still
            // releases a suspension left by an earlier timed-out call.
            cancellationToken.ThrowIfCancellationRequested();
            lock (_admission)
            {
                // A later call after a timeout reuses the existing suspension and drain instead of
                // starting new ones.
                _suspension ??= _participant.SuspendNewSubmissions();
                _drain ??= PauseAndDrainAsync(_generation);
            }
            // WaitAsync stops only this wait, and the drain task keeps running.
            return await _drain.WaitAsync(observationTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            // The suspension stays in place, so submissions remain paused.
            return PrintShutdownState.Waiting;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // User chose to stay open: new submissions are accepted again.
            ReleaseSuspension();
            return PrintShutdownState.Returned;
        }
        catch
        {
            // Other failures, such as from SuspendNewSubmissions, report Blocked.
            return PrintShutdownState.Blocked;
        }
        finally
        {
            Volatile.Write(ref _waiting, 0);
        }
    }

    /// <summary>Undoes the close admission pause and lets the same session continue accepting work.</summary>
    public void ReturnToApplication()
    {
        // Refused while a close observation is still running.
        if (Interlocked.CompareExchange(ref _waiting, 1, 0) != 0)
            throw new InvalidOperationException("CLOSE_OBSERVATION_STILL_PENDING");
        try
        {
            ReleaseSuspension();
        }
        finally
        {
            Volatile.Write(ref _waiting, 0);
        }
    }

    private void ReleaseSuspension()
    {
        lock (_admission)
        {
            _generation++;
            _suspension?.Dispose();
            _suspension = null;
            // Clearing these makes the next close request take a fresh suspension and start a new
            // drain.
            _drain = null;
        }
    }

    private async Task<PrintShutdownState> PauseAndDrainAsync(long generation)
    {
        try
        {
            await _pausePending();
            Task<PrintShutdownDrainResult> observedDrain;
            lock (_admission)
            {
                // This is rechecked after the pause, because a release may have happened while it
                // was awaited.
                if (generation != _generation || _suspension is null)
                    return PrintShutdownState.Returned;
                observedDrain = _participant.DrainAsync();
            }
            PrintShutdownDrainResult drain = await observedDrain;
            // Only a drain result that allows exit may permit process exit.
            return drain.CanExit ? PrintShutdownState.Stopped : PrintShutdownState.Blocked;
        }
        catch
        {
            // Failures in the pause or the drain never permit exit.
            return PrintShutdownState.Blocked;
        }
    }
}
