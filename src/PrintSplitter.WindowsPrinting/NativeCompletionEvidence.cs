/*
 * What one native package submission left behind when its session ended: the job id and
 * completion the status sink saw, the first error, whether the payload was closed, whether a
 * cancel was requested and whether every native resource was released. The store keeps the latest
 * evidence per attempt in memory, up to a fixed number of attempts; the oldest is dropped first.
 * The persistence queue writes evidence to the durable store one item at a time, in order, and
 * FlushAsync waits for everything queued and reports how many items could not be written.
 */
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

public sealed record NativeCompletionEvidence(
    Guid AttemptId,
    int? WindowsJobId,
    int Completion,
    int HResult,
    bool ProtocolFault,
    bool PayloadClosed,
    bool CancelRequested,
    bool ResourcesReleased);

internal sealed class NativeCompletionEvidenceStore
{
    private readonly int _capacity;
    private readonly object _sync = new();
    private readonly Dictionary<Guid, NativeCompletionEvidence> _items = [];
    private readonly Queue<Guid> _order = new();

    public NativeCompletionEvidenceStore(int capacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    internal void Record(NativeCompletionEvidence evidence)
    {
        lock (_sync)
        {
            if (_items.TryAdd(evidence.AttemptId, evidence))
            {
                _order.Enqueue(evidence.AttemptId);
                while (_order.Count > _capacity) _items.Remove(_order.Dequeue());
            }
            else _items[evidence.AttemptId] = evidence;
        }
    }

    internal NativeCompletionEvidence? Get(Guid attemptId)
    {
        lock (_sync) return _items.GetValueOrDefault(attemptId);
    }
}

internal sealed class NativeEvidencePersistenceQueue
{
    private readonly int _capacity;
    private readonly object _sync = new();
    private Task _tail = Task.CompletedTask;
    private int _pending;
    private int _failures;

    public NativeEvidencePersistenceQueue(int capacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    /// <summary>
    /// Never blocks the caller. Evidence beyond the capacity of pending writes, or evidence that
    /// fails validation or saving, counts as a write failure.
    /// </summary>
    internal void Enqueue(NativePrintCompletionEvidence evidence, INativePrintEvidenceStore store)
    {
        lock (_sync)
        {
            if (_pending >= _capacity) { _failures++; return; }
            _pending++;
            _tail = _tail.ContinueWith(_ => WriteAsync(evidence, store), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    private async Task WriteAsync(NativePrintCompletionEvidence evidence, INativePrintEvidenceStore store)
    {
        try
        {
            evidence.Validate();
            await store.SaveAsync(evidence).ConfigureAwait(false);
        }
        catch (Exception)
        {
            lock (_sync) _failures++;
        }
        finally
        {
            lock (_sync) _pending--;
        }
    }

    internal async Task<int> FlushAsync(CancellationToken cancellationToken)
    {
        Task tail;
        lock (_sync) tail = _tail;
        await tail.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_sync) return _failures;
    }
}
