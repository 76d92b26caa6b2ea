/*
 * Wraps another submission policy and blocks print submission while diagnostic consent is
 * withdrawn, unless the optional independent-execution callback returns true. Withdraw increments
 * a generation counter, which lets callers clear the withdrawal only for the generation they
 * verified. The same counter lets EnsureAllowedAsync detect a withdrawal that happened while the
 * inner check was being awaited.
 */
using PrintSplitter.Application;
using PrintSplitter.Domain;

namespace PrintSplitter.App.Services;

public sealed class ConsentSessionGate : IPrintSubmissionPolicy
{
    private readonly IPrintSubmissionPolicy _inner;
    private readonly Func<CancellationToken, Task<bool>>? _independentExecution;
    private readonly object _sync = new();
    private long _generation;
    private bool _withdrawn;
    public ConsentSessionGate(IPrintSubmissionPolicy inner, Func<CancellationToken, Task<bool>>? independentExecution = null)
    {
        _inner = inner;
        _independentExecution = independentExecution;
    }
    public long Generation { get { lock (_sync) return _generation; } }
    public bool IsWithdrawn { get { lock (_sync) return _withdrawn; } }
    public void Withdraw() { lock (_sync) { _generation++; _withdrawn = true; } }
    /// <summary>
    /// A stale generation leaves the gate withdrawn. For example, a caller reads 3, another
    /// Withdraw moves the counter to 4, and Acknowledge(3) then changes nothing.
    /// </summary>
    public void AcknowledgeVerifiedOnline(long expected) { lock (_sync) { if (expected == _generation) _withdrawn = false; } }
    public async Task EnsureAllowedAsync(BatchSnapshot batch, CancellationToken cancellationToken = default)
    {
        bool withdrawn;
        long generation;
        // Both values are snapshotted under the lock, and the lock is never held across an await.
        lock (_sync) { withdrawn = _withdrawn; generation = _generation; }
        if (withdrawn && !(_independentExecution is not null && await _independentExecution(cancellationToken)))
        {
            throw new DomainValidationException("BETA_DIAGNOSTIC_CONSENT_REQUIRED");
        }
        await _inner.EnsureAllowedAsync(batch, cancellationToken);
        bool changed;
        // This re-check after the inner await catches a Withdraw that ran meanwhile, even if it
        // was already acknowledged, because the generation moved.
        lock (_sync) { changed = _withdrawn || generation != _generation; }
        if (changed && !(_independentExecution is not null && await _independentExecution(cancellationToken)))
        {
            throw new DomainValidationException("BETA_DIAGNOSTIC_CONSENT_REQUIRED");
        }
    }
}
