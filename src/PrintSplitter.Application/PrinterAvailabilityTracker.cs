/*
 * Debounces printer availability reports: one available report resets a printer to eligible, while
 * unavailable reports make it ineligible only after both enough consecutive reports and enough
 * elapsed time. State is kept per printer id, ignoring case, and shared by Observe and Get.
 */
using System.Collections.Concurrent;

namespace PrintSplitter.Application;

public sealed record PrinterAvailabilityState(
    string PrinterId,
    bool IsEligible,
    int ConsecutiveUnavailableObservations,
    DateTimeOffset? UnavailableSinceUtc);

public sealed class PrinterAvailabilityTracker
{
    private int _minimumUnavailableObservations;
    private readonly TimeSpan _minimumUnavailableDuration;
    private readonly System.Collections.Generic.Dictionary<string, PrinterAvailabilityState> _states;

    public PrinterAvailabilityTracker(
        int minimumUnavailableObservations = 3,
        TimeSpan? minimumUnavailableDuration = null)
    {
        _minimumUnavailableObservations = minimumUnavailableObservations;
        _minimumUnavailableDuration = minimumUnavailableDuration ?? TimeSpan.FromSeconds(15);
        _states = new System.Collections.Generic.Dictionary<string, PrinterAvailabilityState>(StringComparer.OrdinalIgnoreCase);
    }

    public PrinterAvailabilityState Observe(string printerId, bool reportedAvailable, DateTimeOffset now)
    {
        if (reportedAvailable)
        {
            var online = new PrinterAvailabilityState(printerId, true, 0, null);
            _states[printerId] = online;
            return online;
        }
        // An unknown printer's outage starts at this report.
        if (!_states.TryGetValue(printerId, out var previous))
            previous = new PrinterAvailabilityState(printerId, true, 0, now);
        var since = previous.UnavailableSinceUtc ?? now;
        var unavailable = previous.ConsecutiveUnavailableObservations + 1;
        // With defaults 3 and 15 seconds, unavailable reports at 0, 5 and 20 seconds give counts
        // 1, 2 and 3; the third is ineligible since 3 is not below 3 and 20 seconds is not below
        // 15. Had it come at 10 seconds, the printer would stay eligible until a later report.
        var eligible = unavailable < _minimumUnavailableObservations ||
                       now - since < _minimumUnavailableDuration;
        var state = new PrinterAvailabilityState(printerId, eligible, unavailable, since);
        _states[printerId] = state;
        return state;
    }

    /// <summary>
    /// Unknown printers read as eligible with no outage, and nothing is stored.
    /// </summary>
    public PrinterAvailabilityState Get(string printerId)
        => _states.TryGetValue(printerId, out var state) ? state : new PrinterAvailabilityState(printerId, true, 0, null);
}
