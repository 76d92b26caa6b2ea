/*
 * Immutable audit-event snapshot whose nullable ChildJobId and AttemptId may reference neither.
 */
namespace PrintSplitter.Application.Mcp;

public sealed record McpEventSummary(
    Guid EventId,
    Guid? ChildJobId,
    Guid? AttemptId,
    DateTimeOffset OccurredAtUtc,
    string EventType,
    string Message,
    string OperatorReason);
