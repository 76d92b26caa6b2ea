/*
 * Immutable records hold batch progress and the final outcome.
 */
using System;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

/// <summary>
/// Null child fields let progress be reported without a current child job.
/// </summary>
public sealed record ExecutionProgress(Guid BatchId, Guid? ChildJobId, ChildJobStatus? ChildStatus, long CompletedImpressions, long TotalImpressions, string Message);
public sealed record ExecutionResult(Guid BatchId, BatchStatus Status, int CompletedJobs, int AttentionJobs, int CancelledJobs);
