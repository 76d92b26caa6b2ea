/*
 * Validates that a completed batch was a dedicated calibration run and turns an operator's
 * stack-order and face observation into a PrinterOutputProfile. The run must be one four-page
 * source, printed once and whole, with no separators, blank pages or finishing, on the only
 * printer in the pool. Review checks the reason text, then batch completion, single
 * job/source/printer scope, the latest attempt's receipt, exact page and printer scope, and
 * finally the OutputCalibrationPrepared event, whose JSON message is an OutputCalibrationPlan. Any
 * failure throws DomainValidationException with a localized message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>
/// Payload stored as the OutputCalibrationPrepared event message; Review requires SampleVersion 1
/// and a matching child id, source hash and fingerprint.
/// </summary>
public sealed record OutputCalibrationPlan(
    Guid ChildId,
    string SourceSha256,
    string ConfigurationFingerprint,
    int SampleVersion = 1);

public static class OutputCalibrationEvidence
{
    public static PrinterOutputProfile Review(
        BatchSnapshot snapshot,
        PrinterCapabilityProfile currentPrinter,
        Guid attemptId,
        string expectedFingerprint,
        OutputStackOrder order,
        OutputFace face,
        string reason,
        DateTimeOffset now)
    {
        // The length limit applies before trimming, so a 1000-character reason with surrounding
        // spaces passes and is stored shorter.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.EvidenceReasonRequired"));
        if (snapshot.Batch.Status != BatchStatus.CompletedReported)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.BatchNotFinished"));
        if (snapshot.ChildJobs.Count != 1 || snapshot.Sources.Count != 1 || snapshot.Batch.PrinterPool.Count != 1)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.DedicatedSinglePrinterRequired"));
        var job = snapshot.ChildJobs.Single();
        var source = snapshot.Sources.Single();
        // Only the highest-numbered attempt counts, so an earlier completed attempt named by
        // attemptId is rejected once a retry exists.
        var attempt = snapshot.Attempts.Where(a => a.ChildJobId == job.Id).OrderByDescending(a => a.AttemptNumber).FirstOrDefault();
        // A Windows job id, print ticket and rendered hash must all be present as proof the job
        // reached the spooler.
        if (job.Status != ChildJobStatus.CompletedReported || attempt is null || attempt.Id != attemptId ||
            attempt.Status != AttemptStatus.CompletedReported || attempt.WindowsJobId is null ||
            string.IsNullOrWhiteSpace(attempt.PrintTicketXml) || string.IsNullOrWhiteSpace(attempt.RenderedSha256))
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.NotReliablyCompleted"));
        // Pages 1 to 4 of a four-page source, one copy, no extra sheets, all on the current
        // printer, so the observed stack maps onto a known page sequence.
        if (job.SourceId != source.Id || source.PageCount != 4 ||
            job.PageStart != 1 || job.PageEnd != 4 ||
            job.CopyStart != 1 || job.CopyCount != 1 || job.SeparatorPageCount != 0 ||
            (job.Unit?.BlankPagesAfter ?? 0) != 0 || job.Settings.Finishing != FinishingMode.None ||
            job.AssignedPrinterId != currentPrinter.PrinterId || attempt.PrinterId != currentPrinter.PrinterId ||
            snapshot.Batch.PrinterPool[0] != currentPrinter.PrinterId)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.ScopeMismatch"));
        var prepared = snapshot.Events
            .Where(e => e.EventType == "OutputCalibrationPrepared" && e.ChildJobId == job.Id)
            .ToArray();
        // Exactly one preparation event is required, and it must not be later than the attempt's
        // creation; equal timestamps pass.
        if (prepared.Length != 1 || prepared[0].OccurredAtUtc > attempt.CreatedAtUtc)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.PreparationRecordMissing"));
        OutputCalibrationPlan? binding;
        // A JSON literal null deserializes to null rather than throwing; that case is rejected by
        // the binding check below.
        try { binding = JsonSerializer.Deserialize<OutputCalibrationPlan>(prepared[0].Message); }
        catch (JsonException) { throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.PreparationRecordCorrupted")); }
        // Three fingerprints must agree: the one recorded at preparation, the one recomputed now,
        // and the caller's expected value, so a driver or settings change since preparation is
        // rejected.
        var currentFingerprint = PrinterOutputProfile.Fingerprint(currentPrinter, job.Settings);
        if (binding is null || binding.SampleVersion != 1 ||
            binding.ChildId != job.Id || binding.SourceSha256 != source.Sha256 ||
            binding.ConfigurationFingerprint != currentFingerprint || currentFingerprint != expectedFingerprint)
            throw new DomainValidationException(PrintSplitter.Domain.Localization.SR.Get("AppSvc.Calibration.SourceOrDriverChanged"));
        // Each call creates a new observation id; the trimmed reason is stored.
        var observation = new PrinterOutputProfile(Guid.NewGuid(), currentPrinter.PrinterId, currentFingerprint,
            order, face, snapshot.Batch.Id, job.Id, attempt.Id, now, reason.Trim());
        observation.Validate();
        return observation;
    }
}
