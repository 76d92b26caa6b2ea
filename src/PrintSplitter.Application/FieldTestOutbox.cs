/*
 * Defines the records that tie queued field-test results to a consent binding and to upload
 * receipts.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;
public sealed record FieldTestOutboxBinding(string DeviceKeyHash, Guid GrantId, string ConsentVersion, Guid ConsentGeneration);
/// <summary>
/// Holds a received result's identity, request hash and receipt time.
/// </summary>
public sealed record FieldTestReceipt(int SchemaVersion, Guid ResultId, Guid ReceiptId, string RequestHash, DateTimeOffset ReceivedAtUtc);
public sealed record FieldTestOutboxItem(FieldTestOutboxBinding Binding, FieldTestAssignment Assignment, FieldTestResultSubmission Result, int UploadAttempts);
public sealed record FieldTestReceiptHistoryItem(FieldTestOutboxItem Item, FieldTestReceipt Receipt);
