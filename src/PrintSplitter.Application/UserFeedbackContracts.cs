/*
 * Declares the user feedback flow: enums that classify a report and track its review, two
 * outboxes, and transports for submission, lookup, status and followups. Both outboxes share one
 * shape. They are initialized and then enabled for a UserFeedbackOutboxBinding. Items are enqueued
 * and then peeked or listed as pending. Each item is settled either as failed by its id or as
 * acknowledged by its receipt, and disable-and-clear drops the items. Every transport call carries
 * the device identity, and all of them except followup submission also carry the grant id and
 * consent version.
 */

namespace PrintSplitter.Application;

/// <summary>
/// System.Text.Json writes these enums as numbers unless a string enum converter is configured, so
/// reordering their members changes the meaning of values already stored or sent.
/// </summary>
public enum FeedbackArea { Import, Preview, Grouping, Printing, Assembly, Authorization, Application }
public enum FeedbackObserved { NoOutput, MissingPages, UnexpectedLayout, UnexpectedOrder, DuplicateOutput, ApplicationError, AuthorizationDenied, Other }
public enum FeedbackExpected { OutputMatchesPreview, AllUnitsComplete, LicenseUsable, ApplicationResponsive }
public enum FeedbackAction { ImportDocument, ChooseEngine, SelectWorksheets, InspectPreview, ConfigureUnits, ChooseDevices, FreezeBatch, StartBatch, InspectStatus, AssembleOutput, ActivateLicense, RestartApplication }
/// <summary>
/// Received is member zero, so an unset processing value reads as Received.
/// </summary>
public enum UserFeedbackProcessing { Received, UnderReview, Reproduced, AwaitingYourConfirmation }
public enum UserFeedbackFollowupOutcome { ConfirmedResolved, StillFailing, UnableToVerify }

public interface IUserFeedbackOutbox
{
    Task InitializeAsync(CancellationToken ct = default);
    Task EnableAsync(UserFeedbackOutboxBinding binding, CancellationToken ct = default);
    Task DisableAndClearAsync(CancellationToken ct = default);
    Task<bool> EnqueueAsync(UserFeedbackOutboxBinding binding, UserFeedbackSubmission submission, CancellationToken ct = default);
    Task<IReadOnlyList<UserFeedbackOutboxItem>> PeekAsync(UserFeedbackOutboxBinding binding, int limit = 10, CancellationToken ct = default);
    /// <summary>
    /// ListPendingAsync defaults to a limit of 100, while PeekAsync defaults to 10, so the two
    /// reads return different amounts unless the caller sets the limit.
    /// </summary>
    Task<IReadOnlyList<UserFeedbackOutboxItem>> ListPendingAsync(UserFeedbackOutboxBinding binding, int limit = 100, CancellationToken ct = default);
    Task FailedAsync(UserFeedbackOutboxBinding binding, Guid submissionId, CancellationToken ct = default);
    Task AcknowledgeAsync(UserFeedbackOutboxBinding binding, UserFeedbackReceipt receipt, CancellationToken ct = default);
    Task<IReadOnlyList<UserFeedbackReceiptHistoryItem>> ReadReceiptsAsync(UserFeedbackOutboxBinding binding, int limit = 100, CancellationToken ct = default);
    Task<UserFeedbackOutboxStats> StatsAsync(CancellationToken ct = default);
}

public interface IUserFeedbackTransport
{
    Task<UserFeedbackReceipt> SubmitFeedbackAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, UserFeedbackSubmission submission, CancellationToken ct = default);
    Task<UserFeedbackLookupResponse> LookupFeedbackAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, Guid submissionId, CancellationToken ct = default);
}

public interface IUserFeedbackStatusTransport
{
    /// <summary>
    /// Status queries sit on their own interface apart from IUserFeedbackTransport, so an
    /// implementation can offer status without also offering submission and lookup.
    /// </summary>
    Task<UserFeedbackStatusResponse> GetFeedbackStatusAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, Guid submissionId, CancellationToken ct = default);
}

public interface IUserFeedbackFollowupOutbox
{
    Task InitializeAsync(CancellationToken ct = default);
    Task EnableAsync(UserFeedbackOutboxBinding binding, CancellationToken ct = default);
    Task DisableAndClearAsync(CancellationToken ct = default);
    Task<bool> EnqueueAsync(UserFeedbackOutboxBinding binding, UserFeedbackFollowupBusiness business, CancellationToken ct = default);
    Task<IReadOnlyList<UserFeedbackFollowupOutboxItem>> PeekAsync(UserFeedbackOutboxBinding binding, int limit = 10, CancellationToken ct = default);
    Task<IReadOnlyList<UserFeedbackFollowupOutboxItem>> ListPendingAsync(UserFeedbackOutboxBinding binding, int limit = 100, CancellationToken ct = default);
    /// <summary>
    /// The followup outbox adds a pause flag that the submission outbox's FailedAsync lacks;
    /// callers that omit it pass false.
    /// </summary>
    Task FailedAsync(UserFeedbackOutboxBinding binding, Guid followupId, bool pause = false, CancellationToken ct = default);
    Task AcknowledgeAsync(UserFeedbackOutboxBinding binding, UserFeedbackFollowupReceipt receipt, CancellationToken ct = default);
    /// <summary>
    /// Receipts are read back as UserFeedbackFollowupLocalReceipt, not as the
    /// UserFeedbackFollowupReceipt that AcknowledgeAsync takes, so the stored form is a separate
    /// type.
    /// </summary>
    Task<IReadOnlyList<UserFeedbackFollowupLocalReceipt>> ReadReceiptsAsync(UserFeedbackOutboxBinding binding, int limit = 100, CancellationToken ct = default);
}

public interface IUserFeedbackFollowupTransport
{
    /// <summary>
    /// Only the identity and a request object are passed here, whereas the history call takes the
    /// grant, consent version and submission id as separate arguments.
    /// </summary>
    Task<UserFeedbackFollowupReceipt> SubmitFeedbackFollowupAsync(IDeviceIdentity identity, UserFeedbackFollowupRequest request, CancellationToken ct = default);
    Task<UserFeedbackFollowupHistory> GetFeedbackFollowupHistoryAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, Guid submissionId, CancellationToken ct = default);
}
