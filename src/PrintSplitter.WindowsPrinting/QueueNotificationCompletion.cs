/*
 * Decides from spooler job notifications whether one job, identified by its document name and by
 * the id its submission returned, reached a clean terminal state. Observe folds packets into
 * per-job identities under one lock. BindReceipt records the returned id. NativeSettled and Close
 * each mark one half of shutdown, and Settled completes only after both have run. Get yields a
 * Completed observation only when every condition holds, and the failure flag, once set, is never
 * cleared.
 */
using System.Collections.Concurrent;
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

/// <summary>
/// One field change for one job. Number holds numeric fields and Name holds the document name.
/// </summary>
internal sealed record QueueNotificationField(
    uint JobId,
    ushort Field,
    uint? Number = null,
    string? Name = null);

internal sealed record QueueNotificationPacket(
    uint Flags,
    IReadOnlyList<QueueNotificationField> Fields);

internal sealed class QueueNotificationCompletion
{
    private string expectedName;
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by spooler job id and capped at 256 entries, beyond which Observe fails instead of
    /// growing the map.
    /// </summary>
    private readonly Dictionary<uint, Identity> _jobs = [];
    /// <summary>
    /// _expectedId comes from a matching document name, and _acceptedId comes from BindReceipt. Get
    /// requires both to equal the id it is asked about.
    /// </summary>
    private int? _expectedId;
    private int? _acceptedId;
    private bool _failed;
    private bool _closed;
    private bool _terminal;
    private bool _nativeSettled;
    /// <summary>
    /// Continuations run asynchronously, so awaiters do not resume inside the lock.
    /// </summary>
    private readonly TaskCompletionSource _settled =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private uint _status;
    private DateTimeOffset _observed;
    private int? _printed;
    private int? _pages;

    private const uint NotifyInfoDiscarded = 0x1;
    private const ushort JobNotifyFieldStatus = 0x0A;
    private const ushort JobNotifyFieldDocument = 0x0D;
    private const ushort JobNotifyFieldTotalPages = 0x14;
    private const ushort JobNotifyFieldPagesPrinted = 0x15;
    private const uint JobStatusPrinted = 0x80;
    // Printed or complete.
    private const uint TerminalStatusMask = 0x1080;
    // Paused, error, offline, paper out, blocked, user intervention or restart.
    private const uint RejectedStatusMask = 0xE63;
    /// <summary>
    /// A set bit in this mask fails the job, just as a bit in RejectedStatusMask does.
    /// </summary>
    private const uint UnknownStatusMask = 0xFFFF8000;

    public QueueNotificationCompletion(string expectedName)
    {
        this.expectedName = expectedName;
    }

    internal Task Settled => _settled.Task;
    internal uint HeaderExtensions { get; private set; }
    /// <summary>
    /// Also true on failure, so callers see an end state either way. Get tells the two apart.
    /// </summary>
    internal bool Terminal { get { lock (_sync) return _terminal || _failed; } }

    internal void BindReceipt(bool accepted, int? id)
    {
        lock (_sync)
        {
            // Fails when not accepted, when the id is null or not positive, or when a different id
            // was already bound. Binding the same id again changes nothing.
            if (!accepted || id is not > 0 || _acceptedId is not null && _acceptedId != id)
            {
                _failed = true;
                return;
            }
            _acceptedId = id;
        }
    }

    /// <summary>
    /// Also withdraws any terminal status already seen.
    /// </summary>
    internal void Fail() { lock (_sync) { _failed = true; _terminal = false; } }

    internal void NativeSettled(bool successful)
    {
        lock (_sync)
        {
            _nativeSettled = true;
            if (!successful) _failed = true;
            CompleteSettlement();
        }
    }

    internal void Close(bool resourcesReleased)
    {
        lock (_sync)
        {
            _closed = true;
            if (!resourcesReleased) _failed = true;
            CompleteSettlement();
        }
    }

    private void CompleteSettlement()
    {
        if (_closed && _nativeSettled) _settled.TrySetResult();
    }

    internal void Observe(QueueNotificationPacket packet, bool snapshot, DateTimeOffset observed)
    {
        lock (_sync)
        {
            if (_closed) return;
            // Flag bits other than the discard bit are collected into HeaderExtensions. A discard
            // bit means notifications were lost, so the job fails.
            HeaderExtensions |= packet.Flags & ~NotifyInfoDiscarded;
            if ((packet.Flags & NotifyInfoDiscarded) != 0) _failed = true;
            foreach (var item in packet.Fields)
            {
                if (!_jobs.TryGetValue(item.JobId, out var identity))
                {
                    // Returning here also skips the rest of the packet.
                    if (_jobs.Count >= 256) { _failed = true; return; }
                    _jobs.Add(item.JobId, identity = new Identity());
                }
                if (item.Field == JobNotifyFieldDocument && item.Name is not null)
                {
                    // A job whose document name changes stays conflicted.
                    if (identity.Name is not null && !string.Equals(identity.Name, item.Name, StringComparison.Ordinal)) identity.Conflict = true;
                    identity.Name = item.Name;
                    if (string.Equals(item.Name, expectedName, StringComparison.Ordinal))
                    {
                        // The expected job must be named in a live notification rather than a
                        // snapshot, must fit in an int and must be the only job carrying that
                        // name. A second id with the same name fails.
                        if (snapshot || identity.Conflict || item.JobId > int.MaxValue || _expectedId is not null && _expectedId != item.JobId)
                            _failed = true;
                        else
                            _expectedId = (int)item.JobId;
                    }
                }
                if (_expectedId is { } id && id == item.JobId)
                {
                    if (identity.Conflict || !string.Equals(identity.Name, expectedName, StringComparison.Ordinal)) _failed = true;
                    // Snapshot fields for the expected job still go through the identity check but
                    // never update pages or status.
                    if (snapshot) continue;
                    if (item.Field == JobNotifyFieldTotalPages) _pages = BoundPageCount(item.Number);
                    else if (item.Field == JobNotifyFieldPagesPrinted) _printed = BoundPageCount(item.Number);
                    else if (item.Field == JobNotifyFieldStatus && item.Number is { } status)
                    {
                        // For example, status 0x80 alone sets terminal without failing, while a
                        // terminal status that also has a rejected bit set fails.
                        if ((status & RejectedStatusMask) != 0 || (status & UnknownStatusMask) != 0) _failed = true;
                        if ((status & TerminalStatusMask) != 0)
                        { _terminal = true; _status = status; _observed = observed; }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Counts above int.MaxValue become null instead of wrapping to a negative number.
    /// </summary>
    private static int? BoundPageCount(uint? value)
        => value is null || value > int.MaxValue ? null : (int)value;

    internal GatewayJobObservation? Get(string printer, int id, string name)
    {
        lock (_sync)
        {
            // Only a clean, fully terminal observation that has already closed
            // is sufficient.
            if (_failed || !_closed || !_nativeSettled || !_terminal
                || _expectedId != id || _acceptedId != id
                || !string.Equals(name, expectedName, StringComparison.Ordinal)) return null;
            // The text is "Printed" when the last terminal status had the printed bit, otherwise
            // "Completed".
            return new GatewayJobObservation(printer, id, name,
                GatewayJobStatus.CompletedReported, _printed, _pages, _observed,
                (_status & JobStatusPrinted) != 0
                    ? "Printed" : "Completed");
        }
    }

    private sealed class Identity { public string? Name; public bool Conflict; }
}
