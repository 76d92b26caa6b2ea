/*
 * Runs licence renewal once at startup and then on a fixed timer. It also lets callers run a
 * renewal or another action under the same one-slot gate. Whoever holds the gate stores its linked
 * token source in _current, so CancelCurrent reaches that holder, and stop cancellation reaches
 * every linked source. StopAsync cancels, waits for the loop, then takes and returns the gate, so
 * it waits for any holder still running.
 */
namespace PrintSplitter.Application;

public sealed partial class LicenseRenewalLoop
{
    private readonly Func<CancellationToken, Task<bool>> _eligible;
    private readonly Func<CancellationToken, Task> _renew;
    private readonly TimeSpan _interval;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _startupCheckCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _current;
    private Task _loop = Task.CompletedTask;
    private int _started;

    public LicenseRenewalLoop(Func<CancellationToken, Task<bool>> eligible, Func<CancellationToken, Task> renew, TimeSpan? interval = null)
    {
        _eligible = eligible;
        _renew = renew;
        _interval = interval ?? TimeSpan.FromHours(1);
    }

    public Task StartupCheckCompleted => _startupCheckCompleted.Task;
    public RenewalOutcome LastOutcome { get; private set; }

    public void Start(bool runImmediately = true)
    {
        // The interval is checked here, not in the constructor: it must be above zero and at most
        // one day, and it defaults to one hour.
        if (_interval <= TimeSpan.Zero || _interval > TimeSpan.FromDays(1)) throw new ArgumentOutOfRangeException("interval");
        if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("Renewal loop already started");
        _loop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(_interval);
            // Only cancellation from StopAsync ends the loop quietly. The finally releases
            // StartupCheckCompleted even when stop comes before the first check.
            try
            {
                if (runImmediately) await RunOnceAsync(_stop.Token).ConfigureAwait(false);
                _startupCheckCompleted.TrySetResult();
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                    await RunOnceAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            finally { _startupCheckCompleted.TrySetResult(); }
        });
    }

    public async Task<RenewalOutcome> RunOnceAsync(CancellationToken ct = default, bool waitForTurn = false)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, ct);
        // Without waitForTurn the call does not queue: if the gate is held, it records Skipped
        // with false and never calls _eligible or _renew.
        if (waitForTurn) await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        else if (!await _gate.WaitAsync(0).ConfigureAwait(false))
            return LastOutcome = new RenewalOutcome(false, LicenseRenewalResult.Skipped, DateTimeOffset.UtcNow);
        lock (_sync) _current = linked;
        // Cancellation gives Cancelled only when the linked token fired. Any other
        // exception, including a stray OperationCanceledException, is mapped by Classify.
        try
        {
            // An ineligible licence still counts as a completed turn, so the outcome is true with
            // Skipped.
            if (!await _eligible(linked.Token).ConfigureAwait(false))
                return LastOutcome = new RenewalOutcome(true, LicenseRenewalResult.Skipped, DateTimeOffset.UtcNow);
            await _renew(linked.Token).ConfigureAwait(false);
            return LastOutcome = new RenewalOutcome(true, LicenseRenewalResult.Renewed, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { return LastOutcome = new RenewalOutcome(false, LicenseRenewalResult.Cancelled, DateTimeOffset.UtcNow); }
        catch (Exception ex) { return LastOutcome = new RenewalOutcome(false, Classify(ex), DateTimeOffset.UtcNow); }
        finally { lock (_sync) { _current = null; } _gate.Release(); }
    }
    public async Task RunExclusiveAsync(Func<CancellationToken, Task> action, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, ct); await _gate.WaitAsync(linked.Token);
        lock (_sync) _current = linked;
        try { await action(linked.Token); } finally { lock (_sync) _current = null; _gate.Release(); }
    }
    /// <summary>
    /// The source is read under the lock but cancelled outside it. The holder may dispose it in
    /// between, and that case is ignored.
    /// </summary>
    public void CancelCurrent() { CancellationTokenSource? current; lock (_sync) { current = _current; } try { current?.Cancel(); } catch (ObjectDisposedException) { } }
    public async Task StopAsync() { _stop.Cancel(); CancelCurrent(); await _loop.ConfigureAwait(false); await _gate.WaitAsync().ConfigureAwait(false); _gate.Release(); }
}
