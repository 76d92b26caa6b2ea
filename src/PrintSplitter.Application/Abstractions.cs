/*
 * Defines the storage contract the application uses for print batches, plus a record that pairs a
 * batch id with a child job and one of its attempts for recovery. Every member returns a task and
 * takes an optional cancellation token. Members with bodies are default interface implementations
 * that throw NotSupportedException with a localized message, so a store that leaves them out still
 * compiles but fails when they are called.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

/// <summary>
/// GetRecoveryItemsAsync returns lists of these, each holding the owning batch id, a child job and
/// one attempt.
/// </summary>
public sealed record RecoveryItem(Guid BatchId, PrintChildJob ChildJob, PrintAttempt Attempt);

public interface IPrintStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SaveFrozenBatchAsync(FrozenBatchAggregate aggregate, CancellationToken cancellationToken = default);
    Task<BatchSnapshot> GetBatchAsync(Guid batchId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrintBatch>> ListBatchesAsync(CancellationToken cancellationToken = default);
    Task UpdateBatchStatusAsync(Guid batchId, BatchStatus status, CancellationToken cancellationToken = default);
    /// <summary>
    /// The audit event is optional here, while the add and attempt methods below require one.
    /// </summary>
    Task UpdateChildJobAsync(PrintChildJob job, PrintEvent? auditEvent = null, CancellationToken cancellationToken = default);
    Task AddChildJobAsync(PrintChildJob job, PrintEvent auditEvent, CancellationToken cancellationToken = default);
    Task AddEventAsync(PrintEvent auditEvent, CancellationToken cancellationToken = default);
    Task AddAttemptAsync(PrintAttempt attempt, PrintEvent auditEvent, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the attempt, its child job and an audit event in one call, so a store can persist all
    /// three together.
    /// </summary>
    Task UpdateAttemptAndChildAsync(PrintAttempt attempt, PrintChildJob childJob, PrintEvent auditEvent, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RecoveryItem>> GetRecoveryItemsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrinterMetric>> GetPrinterMetricsAsync(CancellationToken cancellationToken = default);
    Task UpsertPrinterMetricAsync(PrinterMetric metric, CancellationToken cancellationToken = default);
    /// <summary>
    /// This member and the four after it have default bodies that throw NotSupportedException. An
    /// implementation must override each one its callers use, or the call fails at run time.
    /// </summary>
    Task PrepareOutputCalibrationAsync(Guid batchId, PrinterCapabilityProfile printer,
        string expectedFingerprint, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(SR.Get("AppSvc.Contracts.NoCalibrationPrepare"));
    Task<PrinterOutputProfile> RegisterOutputProfileAsync(Guid batchId, PrinterCapabilityProfile printer,
        Guid attemptId, string expectedFingerprint, OutputStackOrder order, OutputFace face,
        string reason, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(SR.Get("AppSvc.Contracts.NoCalibrationRegister"));
    Task<PrinterOutputProfile?> GetLatestOutputProfileAsync(string printerId,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(SR.Get("AppSvc.Contracts.NoOutputProfileRead"));
    Task ApplyAssemblyReviewAsync(Guid batchId, string expectedFingerprint,
        IReadOnlyList<Guid> selectedIds, string reason, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(SR.Get("AppSvc.Contracts.NoAssemblyReviewTx"));
    Task<bool> HasUnsettledPrintWorkAsync(CancellationToken cancellationToken = default)
        => throw new NotSupportedException(SR.Get("AppSvc.Contracts.NoPreUpdatePrintCheck"));
}
