/*
 * Collects sanitized error events only while consent holds, in three stages: a bounded in-memory
 * channel, a background writer that moves items into a persistent outbox, and a timed upload loop.
 * A consent generation counter is raised on each withdrawal. Every captured item carries the
 * generation it was taken under, and each stage checks it again, so nothing captured before a
 * withdrawal reaches the outbox. A one-slot semaphore serializes all outbox and uploader work,
 * while a lock ties the enable flag and the generation to channel writes. StartAsync must run once
 * before the loops exist, and StopAsync ends both loops.
 */
using System.Threading.Channels;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>
/// Input to the sanitizer; the connectivity verification path reads only the two version fields.
/// </summary>
public sealed record DiagnosticContext(System.Version SoftwareVersion, System.Version OsVersion,
    string? DriverProduct = null, string? DriverVersion = null,
    DiagnosticConnectionKind Connection = DiagnosticConnectionKind.Unknown,
    ChildJobStatus? PreviousState = null, ChildJobStatus? CurrentState = null);

/// <summary>
/// Nem-blokkoló, korlátos telemetria: a hívó csak beolvad a sorba vagy eldob.
/// Kikapcsolva/visszavonva azonnal leáll; felhasználói művelet sem vár rá.
/// </summary>
public sealed class DiagnosticRuntime
{
    /// <summary>
    /// In Wait mode a full channel makes TryWrite return false instead of blocking, so the 257th
    /// unread event is counted as a drop.
    /// </summary>
    private readonly Channel<(long Generation, DiagnosticEvent Event)> _pending = Channel.CreateBounded<(long Generation, DiagnosticEvent Event)>(new BoundedChannelOptions(256)
    {
        SingleReader = false,
        FullMode = BoundedChannelFullMode.Wait
    });
    /// <summary>
    /// Makes the generation increment and the enable flag change atomic with the check-and-write in
    /// TryRecord and with publishing the uploader in RefreshConsentAsync.
    /// </summary>
    private readonly object _consentSync = new();
    /// <summary>
    /// Serializes consent refresh, withdrawal, crash and verification writes, and every writer-loop
    /// enqueue against the outbox and uploader.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly IDiagnosticSanitizer _sanitizer = new DiagnosticSanitizer();
    private readonly IDiagnosticOutbox _outbox;
    private readonly Func<IDiagnosticUploader?> _uploaderFactory;
    private readonly Func<CancellationToken, Task<bool>> _readConsent;
    private readonly TimeSpan? _uploadInterval;
    private Task _writer = Task.CompletedTask;
    private Task _sender = Task.CompletedTask;
    private IDiagnosticUploader? _uploader;
    private volatile bool _enabled;
    private int _started;
    /// <summary>
    /// Counts events lost anywhere: refused by the channel, failed in capture, not saved, purged on
    /// withdrawal, or a failed flush.
    /// </summary>
    private long _dropped;
    /// <summary>
    /// Raised only by WithdrawAsync; a changed value invalidates every snapshot taken before it.
    /// </summary>
    private long _consentGeneration;

    public DiagnosticRuntime(IDiagnosticOutbox outbox, Func<IDiagnosticUploader?> uploaderFactory,
        Func<CancellationToken, Task<bool>> readConsent, TimeSpan? uploadInterval = null)
    {
        _outbox = outbox;
        _uploaderFactory = uploaderFactory;
        _readConsent = readConsent;
        _uploadInterval = uploadInterval;
    }

    public long ConsentGeneration => Interlocked.Read(ref _consentGeneration);
    public long DroppedInMemory => Interlocked.Read(ref _dropped);
    public bool CaptureEnabled => _enabled && !_stop.IsCancellationRequested;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The flag is set before initialization, so even a failed first start forbids a second
        // call.
        if (Interlocked.Exchange(ref _started, 1) != 0) throw new InvalidOperationException("Diagnostic runtime already started");
        // The snapshot is taken before the outbox await, so a withdrawal during initialization
        // makes the refresh return without enabling.
        long generation = ConsentGeneration;
        await _outbox.InitializeAsync(ct).ConfigureAwait(false);
        await RefreshConsentAsync(ct, generation).ConfigureAwait(false);
        // Both loops start even without consent, because they check the enable flag on each item
        // or tick.
        _writer = Task.Run(WriteLoop);
        _sender = Task.Run(UploadLoop);
    }

    public bool TryRecord(Exception error, DiagnosticErrorCode code, DiagnosticContext context)
    {
        if (!_enabled || _stop.IsCancellationRequested) return false;
        // The snapshot is taken before sanitizing, so a withdrawal that runs during Capture makes
        // the locked comparison fail and the item is rejected.
        long generation = ConsentGeneration;
        try
        {
            DiagnosticEvent item = _sanitizer.Capture(error, code, context);
            lock (_consentSync)
                if (_enabled && generation == _consentGeneration && _pending.Writer.TryWrite((generation, item))) return true;
        }
        catch (Exception ex) when (IsTelemetryFailure(ex))
        {
            // A judged diagnostic boundary intentionally discards every failed event.
        }
        // Reached when consent changed during capture, when the channel is full, or when the
        // sanitizer threw.
        Interlocked.Increment(ref _dropped);
        return false;
    }

    /// <summary>
    /// Felhasználó által megerősített kapcsolatellenőrző eseményt csak érvényes hozzájárulás és
    /// üres várakozási sor esetén ír ki; a rögzített esemény azonosítóját adja vissza.
    /// </summary>
    public async Task<Guid> RecordConnectivityVerificationAsync(DiagnosticContext context, bool confirmed, CancellationToken ct = default)
    {
        if (!confirmed) throw new DomainValidationException("DIAGNOSTIC_VERIFICATION_CONFIRMATION_REQUIRED");
        long generation = ConsentGeneration;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The generation is compared both before and after reading consent, because a
            // withdrawal can raise it while that await is pending.
            if (!_enabled || _stop.IsCancellationRequested || generation != ConsentGeneration ||
                !await _readConsent(ct).ConfigureAwait(false) || generation != ConsentGeneration)
                throw new DomainValidationException("DIAGNOSTIC_CONSENT_REQUIRED");
            if ((await _outbox.StatsAsync(ct).ConfigureAwait(false)).Pending != 0) throw new DomainValidationException("DIAGNOSTIC_VERIFICATION_PENDING_QUEUE");
            // Built directly rather than through the sanitizer, with no detail strings, but still
            // passed through the same validation.
            DiagnosticEvent item = new(1, Guid.NewGuid(), context.SoftwareVersion.ToString(), context.OsVersion.ToString(),
                DiagnosticErrorCode.ConnectivityVerification, Array.Empty<string>());
            DiagnosticSanitizer.Validate(item);
            // A false result from the outbox is turned into an exception, so the caller never gets
            // an identifier for an unsaved event.
            if (!await _outbox.EnqueueAsync(item, ct).ConfigureAwait(false)) throw new System.IO.IOException("DIAGNOSTIC_VERIFICATION_NOT_SAVED");
            return item.EventId;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Összeomlást rögzít váratlan hibakóddal, a jelenlegi hozzájárulás ellenőrzése után.</summary>
    public async Task RecordCrashAsync(Exception error, DiagnosticContext context, CancellationToken ct = default)
    {
        if (!_enabled || _stop.IsCancellationRequested) return;
        long generation = ConsentGeneration;
        try
        {
            // Capture runs before the gate is taken, so sanitizing does not hold up other gated
            // work.
            DiagnosticEvent item = _sanitizer.Capture(error, DiagnosticErrorCode.Unexpected, context);
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Each check is made under the gate. A refused consent discards the event without
                // counting it, and only a failed save is counted.
                if (_enabled && generation == ConsentGeneration && await _readConsent(ct).ConfigureAwait(false) &&
                    generation == ConsentGeneration && !await _outbox.EnqueueAsync(item, ct).ConfigureAwait(false))
                    Interlocked.Increment(ref _dropped);
            }
            finally { _gate.Release(); }
        }
        catch (Exception ex) when (IsTelemetryFailure(ex)) { Interlocked.Increment(ref _dropped); }
    }

    /// <summary>
    /// StartAsync passes a pinned generation, so a withdrawal since startup began turns this call
    /// into a no-op.
    /// </summary>
    public async Task RefreshConsentAsync(CancellationToken ct = default, long? expectedGeneration = null)
    {
        long generation = expectedGeneration ?? ConsentGeneration;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_stop.IsCancellationRequested || generation != ConsentGeneration) return;
            bool allowed = await _readConsent(ct).ConfigureAwait(false);
            if (generation != ConsentGeneration) return;
            if (allowed && !_enabled)
            {
                await _outbox.EnableAsync(ct).ConfigureAwait(false);
                // The factory may return null; capture is then enabled, but UploadLoop skips every
                // flush.
                IDiagnosticUploader? uploader = _uploaderFactory();
                lock (_consentSync)
                    if (generation == _consentGeneration)
                    {
                        _uploader = uploader;
                        _enabled = true;
                    }
                // The flag stays false if a withdrawal raised the generation after the outbox was
                // enabled, so the freshly enabled outbox is cleared again.
                if (!_enabled)
                {
                    await _outbox.DisableAndClearAsync(ct).ConfigureAwait(false);
                    return;
                }
            }
            else if (!allowed)
            {
                // When consent is still allowed and capture is already enabled, neither branch
                // runs and nothing changes.
                _enabled = false;
                if (_uploader is not null) await _uploader.WithdrawAsync(ct).ConfigureAwait(false);
                await _outbox.DisableAndClearAsync(ct).ConfigureAwait(false);
                while (_pending.Reader.TryRead(out _)) Interlocked.Increment(ref _dropped);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task WithdrawAsync(CancellationToken ct = default)
    {
        // The generation increment and the flag change happen before waiting on the gate, so
        // TryRecord and any operation in progress see the withdrawal at once. The cleanup below
        // then waits its turn.
        lock (_consentSync)
        {
            Interlocked.Increment(ref _consentGeneration);
            _enabled = false;
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _enabled = false;
            if (_uploader is not null) await _uploader.WithdrawAsync(ct).ConfigureAwait(false);
            await _outbox.DisableAndClearAsync(ct).ConfigureAwait(false);
            while (_pending.Reader.TryRead(out _)) Interlocked.Increment(ref _dropped);
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync()
    {
        _enabled = false;
        _stop.Cancel();
        // Completing the channel ends ReadAllAsync. Items still queued are not written, because
        // the writer's token is already cancelled. The method does not wait on the gate.
        _pending.Writer.TryComplete();
        await Task.WhenAll(_writer, _sender).ConfigureAwait(false);
    }

    private async Task WriteLoop()
    {
        try
        {
            await foreach (var item in _pending.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                await _gate.WaitAsync(_stop.Token).ConfigureAwait(false);
                try
                {
                    // An item from an older generation is skipped without counting it as a drop.
                    bool allowed = _enabled && item.Generation == ConsentGeneration && await _readConsent(_stop.Token).ConfigureAwait(false);
                    if (allowed && item.Generation == ConsentGeneration && !await _outbox.EnqueueAsync(item.Event, _stop.Token).ConfigureAwait(false))
                        Interlocked.Increment(ref _dropped);
                }
                catch (Exception ex) when (IsTelemetryFailure(ex)) { Interlocked.Increment(ref _dropped); }
                finally { _gate.Release(); }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    private async Task UploadLoop()
    {
        try
        {
            // The interval defaults to one minute. The do-while runs one flush immediately, before
            // the first tick.
            using var timer = new PeriodicTimer(_uploadInterval ?? TimeSpan.FromMinutes(1));
            do
            {
                try
                {
                    if (_enabled && _uploader is not null) await _uploader.FlushOnceAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTelemetryFailure(ex)) { Interlocked.Increment(ref _dropped); }
            } while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// Only these three exception types escape. Everything else, including cancellation raised
    /// inside the guarded calls, counts as a telemetry failure.
    /// </summary>
    private static bool IsTelemetryFailure(Exception e) => e is not OutOfMemoryException and not StackOverflowException and not AccessViolationException;
}
