/*
 * Derives a current UTC time from a server-signed anchor and a persisted high-water mark, and
 * advances both only by monotonic elapsed time so that setting the wall clock back cannot move the
 * effective time backward. All members share one lock and one invalid flag. Once any check fails,
 * every later Read throws, and nothing in this class clears that state.
 */
using System.Collections.Concurrent;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

/// <summary>Fail-closed client time. Malformed/rolled-back local state cannot authorize printing.</summary>
public sealed record TrustedTimeState(int Version, DateTimeOffset SignedServerUtc, DateTimeOffset HighWaterUtc, bool RevalidationRequired = false, DateTimeOffset? WallHighWaterUtc = null);

/// <summary>Immutable trust state captured after every clock read.</summary>
public sealed record TrustedClockReading(DateTimeOffset EffectiveUtc, TrustedTimeState StateToPersist);

public sealed class TrustedClock : ITrustedClock
{
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private TrustedTimeState? _state;
    private long _lastTimestamp;
    /// <summary>
    /// This flag is set only by the constructor check or by Invalidate.
    /// </summary>
    private bool _invalid;

    public TrustedClock(TrustedTimeState? state, TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _state = state;
        _lastTimestamp = _time.GetTimestamp();
        // The state is rejected when it is missing, already flagged, of an unsupported version,
        // has an unset signed time, has a mark before that time, uses a non-UTC offset, or is
        // version 2 without a wall mark.
        _invalid = state is null || state.RevalidationRequired ||
            state.Version is not (1 or 2) ||
            state.SignedServerUtc == default || state.HighWaterUtc < state.SignedServerUtc ||
            state.HighWaterUtc.Offset != TimeSpan.Zero || state.SignedServerUtc.Offset != TimeSpan.Zero ||
            (state.Version == 2 && (state.WallHighWaterUtc is null || state.WallHighWaterUtc.Value.Offset != TimeSpan.Zero));
    }

    public TrustedTimeState StateToPersist { get { lock (_gate) return _state!; } }

    /// <summary>
    /// Only a copy that shares this instance's signed server time is accepted. Any other copy
    /// poisons the clock instead of being ignored.
    /// </summary>
    public void MergePersisted(TrustedTimeState state)
    {
        lock (_gate)
        {
            // v1->v2 is the only bounded local schema migration.
            if (_state is null || state.Version is not (1 or 2) ||
                state.SignedServerUtc != _state.SignedServerUtc || state.RevalidationRequired ||
                (state.Version == 2 && state.WallHighWaterUtc is null))
            {
                Invalidate();
                return;
            }
            // A persisted mark that is earlier or equal is skipped. A later mark is adopted only
            // if its wall mark does not fall behind the current one.
            if (state.HighWaterUtc > _state.HighWaterUtc)
            {
                var candidateWall = state.WallHighWaterUtc ?? state.HighWaterUtc;
                if (candidateWall < (_state.WallHighWaterUtc ?? _state.HighWaterUtc))
                {
                    Invalidate();
                    return;
                }
                _state = _state with
                {
                    HighWaterUtc = state.HighWaterUtc,
                    WallHighWaterUtc = candidateWall,
                    Version = 2
                };
            }
        }
    }

    public TrustedClockReading Read()
    {
        lock (_gate)
        {
            if (_invalid || _state is null) throw new DomainValidationException(SR.Get("AppSvc.Clock.RevalidationRequired"));
            var now = _time.GetTimestamp();
            var elapsed = _time.GetElapsedTime(_lastTimestamp, now);
            // A negative monotonic interval means the timestamp source itself cannot be trusted.
            if (elapsed < TimeSpan.Zero) { Invalidate(); throw new DomainValidationException("BETA_MONOTONIC_CLOCK_INVALID"); }
            var lastWall = _state.WallHighWaterUtc ?? _state.HighWaterUtc;
            DateTimeOffset expectedWall;
            try { expectedWall = lastWall.Add(elapsed); }
            catch (ArgumentOutOfRangeException)
            {
                Invalidate();
                throw new DomainValidationException("BETA_TIME_REVALIDATION_REQUIRED");
            }
            var observedWall = _time.GetUtcNow();
            // A wall clock up to five minutes behind the expected time is tolerated. Anything
            // further back counts as rollback.
            if (observedWall < expectedWall && expectedWall - observedWall > TimeSpan.FromMinutes(5)) { Invalidate(); throw new DomainValidationException(SR.Get("AppSvc.Clock.Rollback")); }
            // For example, with a last wall mark of 10:00 and 2 minutes elapsed, the expected time
            // is 10:02. An observed 10:10 makes the accounted time 10 minutes and the wall mark
            // 10:10. An observed 10:01 keeps 2 minutes and a wall mark of 10:02.
            var accounted = observedWall > expectedWall ? observedWall - lastWall : elapsed;
            DateTimeOffset candidate;
            try { candidate = _state.HighWaterUtc.Add(accounted); }
            catch (ArgumentOutOfRangeException)
            {
                Invalidate();
                throw new DomainValidationException("BETA_TIME_REVALIDATION_REQUIRED");
            }
            // Writing version 2 here upgrades a version 1 state on its first read.
            _state = _state with { Version = 2, HighWaterUtc = candidate, WallHighWaterUtc = observedWall > expectedWall ? observedWall : expectedWall };
            _lastTimestamp = now;
            // The immutable snapshot is captured inside the same critical section,
            // so a thread cannot accidentally persist the state of a later read.
            return new TrustedClockReading(candidate, _state);
        }
    }

    /// <summary>
    /// The persisted state is flagged as well, so that storing it after a failure yields a state
    /// the constructor rejects.
    /// </summary>
    private void Invalidate()
    {
        _invalid = true;
        if (_state is not null) _state = _state with { RevalidationRequired = true };
    }
}
