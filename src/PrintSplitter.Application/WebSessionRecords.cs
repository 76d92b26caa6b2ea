/*
 * Immutable records carry the portal data: a device session, a submission receipt, an update
 * catalog view, and feedback status and follow-up views that each embed a receipt.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Application;

namespace PrintSplitter.Application;

public sealed record WebSessionIdentity(
    Guid GrantId,
    string DeviceKeyHash,
    string ConsentVersion,
    string SessionHash,
    DateTimeOffset ExpiresAtUtc);

public sealed record WebSessionReceipt(
    Guid SubmissionId,
    Guid ReceiptId,
    DateTimeOffset ReceivedAtUtc);

public sealed record WebUpdateCatalogView(
    int SchemaVersion,
    DateTimeOffset GeneratedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    ControlledUpdateOffer Offer,
    ControlledReleaseNotes Notes);

public sealed record WebFeedbackStatusView(
    int SchemaVersion,
    Guid SubmissionId,
    WebSessionReceipt Receipt,
    UserFeedbackProcessingStatus Processing);

/// <summary>
/// Entries is an array, so record equality compares it by reference rather than element by element.
/// </summary>
public sealed record WebFeedbackFollowupView(
    int SchemaVersion,
    Guid SubmissionId,
    WebSessionReceipt Receipt,
    UserFeedbackFollowupEntry[] Entries);
