/*
 * Tracks in-flight submissions by printer and document name, so that a later queue query that no
 * longer finds the job can be answered from queue notifications. Register creates one
 * QueueNotificationCompletion per key. SupplementAsync and Supplement later look up the same key,
 * optionally waiting on its Settled task, and ask it for an observation. All dictionary access
 * goes through one lock, and an entry older than ten minutes counts as absent.
 */
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

internal sealed class QueueCompletionRegistry
{
    internal sealed record Entry(
        string Printer,
        string Name,
        QueueNotificationCompletion State,
        DateTimeOffset Started);

    private TimeProvider _time;
    private readonly object _sync = new();
    private readonly Dictionary<(string Printer, string Name), Entry> _entries = new();

    public QueueCompletionRegistry(TimeProvider time)
    {
        _time = time;
    }

    internal Entry? Register(string printer, string name)
    {
        lock (_sync)
        {
            // Expired entries are pruned on every registration; lookups apply the same ten-minute
            // cutoff themselves.
            foreach (var item in _entries.Where(x => _time.GetUtcNow() - x.Value.Started > TimeSpan.FromMinutes(10)).ToArray())
                _entries.Remove(item.Key);
            var key = (printer, name);
            // A second registration for the same printer and name fails the existing state and
            // returns null, but leaves the old entry in place, so further attempts also get null
            // until it expires.
            if (_entries.TryGetValue(key, out var old))
            {
                old.State.Fail();
                return null;
            }
            // At most 256 entries are kept after pruning; beyond that the caller gets null and no
            // tracking.
            if (_entries.Count >= 256) return null;
            var entry = new Entry(
                printer,
                name,
                new QueueNotificationCompletion(name),
                _time.GetUtcNow());
            _entries.Add(key, entry);
            return entry;
        }
    }

    /// <summary>
    /// Only a not-found observation that still carries a Job ID waits for the
    /// registration to settle, for at most five seconds; otherwise the observation
    /// proceeds unchanged.
    /// </summary>
    internal async Task<GatewayJobObservation> SupplementAsync(GatewayJobObservation live, CancellationToken cancellationToken)
    {
        Task? settled = null;
        if (live.Status == GatewayJobStatus.NotFound && live.WindowsJobId is not null)
        {
            lock (_sync)
            {
                if (_entries.TryGetValue((live.PrinterId, live.DocumentName), out var entry)
                    && _time.GetUtcNow() - entry.Started <= TimeSpan.FromMinutes(10))
                {
                    // Snapshot once; the race window cannot grow or shrink merely because
                    // a registration callback fires while this waiter is pending.
                    settled = entry.State.Settled;
                }
            }
        }
        if (settled is not null)
        {
            try
            {
                // If the state settles within five seconds the observation is supplemented; a
                // timeout returns the raw observation, while cancellation escapes as an exception.
                await settled.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                return live;
            }
        }
        return Supplement(live);
    }

    internal GatewayJobObservation Supplement(GatewayJobObservation live)
    {
        if (live.Status != GatewayJobStatus.NotFound || live.WindowsJobId is not { } jobId)
            return live;
        lock (_sync)
        {
            if (!_entries.TryGetValue((live.PrinterId, live.DocumentName), out var entry)
                || _time.GetUtcNow() - entry.Started > TimeSpan.FromMinutes(10))
                return live;
            return entry.State.Get(live.PrinterId, jobId, live.DocumentName) ?? live;
        }
    }
}
