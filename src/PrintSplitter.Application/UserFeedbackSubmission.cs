using System.Text.Json.Serialization;

namespace PrintSplitter.Application;

/// <summary>JSON contract accepted from the user. Unknown fields are rejected on deserialization.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UserFeedbackSubmission(int SchemaVersion, Guid SubmissionId, string SoftwareVersion, FeedbackArea Area, IReadOnlyList<FeedbackAction> Actions, FeedbackExpected Expected, FeedbackObserved Observed, Guid? DiagnosticEventId);
