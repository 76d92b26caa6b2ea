/*
 * Holds the domain records for job events, learned printer speed and confirmed output stacking.
 * PrinterMetric is immutable: Observe returns a new record with a smoothed rate, which
 * SchedulingRate uses once enough samples exist. PrinterOutputProfile stores a hash of the printer
 * and settings, and Guidance gives stacking instructions only while that hash still matches.
 */
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Domain;

public sealed record PrintEvent(Guid Id, Guid BatchId, Guid? ChildJobId, Guid? AttemptId, DateTimeOffset OccurredAtUtc, string EventType, string Message, string? OperatorReason = null);

public sealed record PrinterMetric(string PrinterId, int CompletedSamples, double EffectiveImpressionsPerMinute, DateTimeOffset? LastUpdatedAtUtc)
{
    public const double DefaultRate = 1;
    public const double EwmaAlpha = 0.35;
    /// <summary>
    /// Until three jobs are observed, the rate is the default 1; after that it is floored at 0.1,
    /// so a tiny learned rate still gives positive weight.
    /// </summary>
    public double SchedulingRate => CompletedSamples < 3 ? DefaultRate : Math.Max(0.1, EffectiveImpressionsPerMinute);
    public PrinterMetric Observe(long impressions, TimeSpan duration, DateTimeOffset now)
    {
        // Empty jobs or non-positive durations return the same record, so they add no sample and
        // never divide by zero.
        if (impressions <= 0 || duration <= TimeSpan.Zero) return this;
        var observed = impressions / duration.TotalMinutes;
        // The first sample is taken as is; later ones blend in with weight 0.35, e.g. current 100
        // and observed 200 give 70 + 65 = 135.
        var next = CompletedSamples == 0 ? observed : (EwmaAlpha * observed) + ((1 - EwmaAlpha) * EffectiveImpressionsPerMinute);
        return this with { CompletedSamples = CompletedSamples + 1, EffectiveImpressionsPerMinute = next, LastUpdatedAtUtc = now };
    }
}

public sealed record PrinterOutputProfile(
    Guid Id,
    string PrinterId,
    string ConfigurationFingerprint,
    OutputStackOrder Order,
    OutputFace Face,
    Guid CalibrationBatchId,
    Guid CalibrationChildId,
    Guid CalibrationAttemptId,
    DateTimeOffset ObservedAtUtc,
    string OperatorReason)
{
    /// <summary>
    /// Throws when driver version or default ticket hash is blank; otherwise hashes the JSON of
    /// these fields with SHA-256 into 64 uppercase hex characters, so any change alters it.
    /// </summary>
    public static string Fingerprint(PrinterCapabilityProfile printer, PrintSettings settings)
    {
        if (string.IsNullOrWhiteSpace(printer.DriverVersion)) throw new DomainValidationException(SR.Get("Domain.OutputProfile.DriverVersionUnconfirmed"));
        if (string.IsNullOrWhiteSpace(printer.DefaultTicketHash)) throw new DomainValidationException(SR.Get("Domain.OutputProfile.DefaultTicketHashUnconfirmed"));
        var canonical = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            printer.PrinterId,
            printer.DriverName,
            printer.DriverVersion,
            printer.DefaultTicketHash,
            printer.PortName,
            printer.CapabilityHash,
            Settings = settings.CapabilitySignature
        });
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(canonical));
    }

    public void Validate()
    {
        // The 64-hex-digit check matches what Fingerprint produces; Unconfirmed order or face counts
        // as incomplete.
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(PrinterId) || PrinterId.Length > 1024
            || string.IsNullOrWhiteSpace(ConfigurationFingerprint) || ConfigurationFingerprint.Length != 64
            || !ConfigurationFingerprint.All(Uri.IsHexDigit) || !Enum.IsDefined(Order) || !Enum.IsDefined(Face)
            || Order == OutputStackOrder.Unconfirmed || Face == OutputFace.Unconfirmed || CalibrationBatchId == Guid.Empty
            || CalibrationChildId == Guid.Empty || CalibrationAttemptId == Guid.Empty || string.IsNullOrWhiteSpace(OperatorReason)
            || OperatorReason.Length > 1000)
            throw new DomainValidationException(SR.Get("Domain.OutputProfile.RegistrationIncomplete"));
    }

    /// <summary>
    /// The blank checks run first, so a partly known printer yields false instead of making
    /// Fingerprint throw.
    /// </summary>
    public bool Matches(PrinterCapabilityProfile printer, PrintSettings settings) =>
        !string.IsNullOrWhiteSpace(printer.DriverVersion)
        && !string.IsNullOrWhiteSpace(printer.DefaultTicketHash)
        && PrinterId == printer.PrinterId && ConfigurationFingerprint == Fingerprint(printer, settings);

    /// <summary>
    /// Any mismatch gives the generic unconfirmed message instead of stale stacking instructions.
    /// </summary>
    public string Guidance(PrinterCapabilityProfile printer, PrintSettings settings) => Matches(printer, settings)
        ? SR.Format("Domain.OutputProfile.RegisteredGuidance", Order == OutputStackOrder.FirstPageOnTop ? SR.Get("Domain.OutputProfile.FirstPageOnTop") : SR.Get("Domain.OutputProfile.LastPageOnTop"), Face == OutputFace.FaceUp ? SR.Get("Domain.OutputProfile.FaceUp") : SR.Get("Domain.OutputProfile.FaceDown"))
        : SR.Get("Domain.OutputProfile.UnconfirmedOrChanged");
}
