/*
 * Declares the field-test result pipeline. Consent is read, accepted for a device hash, grant and
 * version, or withdrawn. The outbox is enabled for a FieldTestOutboxBinding, and every later
 * outbox call passes that binding. Results are enqueued together with the assignment they answer,
 * peeked, sent by the transport, and then either acknowledged with the receipt or marked failed by
 * result id.
 */

namespace PrintSplitter.Application;

public enum FieldTestOutcome { Passed, Failed, Blocked, Skipped, NotRun, DriverStallAborted }
/// <summary>
/// Completed is member zero, so an unset FieldTestUploadStatus reads as Completed.
/// </summary>
public enum FieldTestUploadStatus { Completed, Busy, Withdrawn, Unauthorized, AuthorizationChanged, RetryPending, Cancelled }

public interface IFieldTestConsentStore
{
    Task<FieldTestConsentState> ReadAsync(CancellationToken ct = default);
    Task<FieldTestConsentState> AcceptAsync(string deviceHash, Guid grantId, string version, Guid? expectedRevision, CancellationToken ct = default);
    Task WithdrawAsync(CancellationToken ct = default);
}

public interface IFieldTestInstalledReleaseSource
{
    Task<FieldTestInstalledRelease> ReadCurrentMappingAsync(CancellationToken ct = default);
}

public interface IFieldTestOutbox
{
    Task InitializeAsync(CancellationToken ct = default);
    Task EnableAsync(FieldTestOutboxBinding binding, CancellationToken ct = default);
    Task DisableAndClearAsync(CancellationToken ct = default);
    Task<bool> EnqueueAsync(FieldTestOutboxBinding binding, FieldTestAssignment trustedAssignment, FieldTestResultSubmission result, CancellationToken ct = default);
    Task<IReadOnlyList<FieldTestOutboxItem>> PeekAsync(FieldTestOutboxBinding binding, int limit = 10, CancellationToken ct = default);
    Task FailedAsync(FieldTestOutboxBinding binding, Guid resultId, CancellationToken ct = default);
    Task AcknowledgeAsync(FieldTestOutboxBinding binding, FieldTestReceipt receipt, CancellationToken ct = default);
    Task<IReadOnlyList<FieldTestReceiptHistoryItem>> ReadReceiptsAsync(FieldTestOutboxBinding binding, int limit = 100, CancellationToken ct = default);
    Task<FieldTestOutboxStats> StatsAsync(CancellationToken ct = default);
}

public interface IFieldTestResultTransport
{
    /// <summary>
    /// Unlike the other methods here, ct has no default value, so every caller has to pass a token.
    /// </summary>
    Task<FieldTestReceipt> SubmitAsync(IDeviceIdentity identity, FieldTestOutboxBinding binding, FieldTestResultSubmission result, CancellationToken ct);
}
