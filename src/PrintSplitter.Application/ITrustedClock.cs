/*
 * A clock port that returns a TrustedClockReading and exposes a TrustedTimeState for the caller to
 * persist.
 */
namespace PrintSplitter.Application;

public interface ITrustedClock
{
    TrustedClockReading Read();
    TrustedTimeState StateToPersist { get; }
}
