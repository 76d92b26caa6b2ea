/*
 * Simulates a print queue in memory for development and demos. Submit stores a queued observation
 * under printer and job id, and later Query, Cancel and Advance calls read or replace that stored
 * record. When an auto-complete delay is set, a query that finds a queued or printing job whose
 * last stored change is at least that old moves it to completed with every page printed. Nothing
 * is removed, so cancelled and completed jobs stay visible to FindByDocumentNameAsync.
 */
using System.Collections.Concurrent;
using System.IO;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.WindowsPrinting;

/// <summary>
/// 离线开发/演示用打印网关：不依赖 Spooler，内存中模拟作业推进。
/// </summary>
public sealed class SimulatedPrintGateway : IPrintGateway
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan? _autoCompleteAfter;
    private readonly ConcurrentDictionary<(string Printer, int JobId), GatewayJobObservation> _jobs = new();
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first job id is 1001 and ids stay unique
    /// across threads.
    /// </summary>
    private int _nextJobId = 1000;

    public SimulatedPrintGateway(TimeProvider? timeProvider = null, TimeSpan? autoCompleteAfter = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _autoCompleteAfter = autoCompleteAfter;
    }

    public bool IsSimulation => true;

    public Task<PrintSubmissionResult> SubmitAsync(
        PrintSubmissionRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing rendered file is reported as a spooler failure result rather than thrown, and
        // no job id is consumed.
        if (!File.Exists(request.Document.Path))
        {
            return Task.FromResult(new PrintSubmissionResult(
                false, null, SubmissionFailureKind.RetryableNotAccepted,
                "SIM_DOCUMENT_MISSING", PrintSplitter.Domain.Localization.SR.Get("WinPrint.Sim.RenderMissing")));
        }

        var jobId = Interlocked.Increment(ref _nextJobId);
        var observation = new GatewayJobObservation(
            PrinterId: request.PrinterId,
            WindowsJobId: jobId,
            DocumentName: request.DocumentName,
            Status: GatewayJobStatus.Queued,
            PagesPrinted: 0,
            TotalPages: request.Document.PageCount * request.Copies,
            ObservedAtUtc: _timeProvider.GetUtcNow(),
            RawStatus: "SIM_QUEUED");
        _jobs[(request.PrinterId, jobId)] = observation;
        return Task.FromResult(new PrintSubmissionResult(true, jobId, SubmissionFailureKind.None, null, null));
    }

    public Task<GatewayJobObservation> QueryAsync(
        string printerId,
        int windowsJobId,
        string documentName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A matching id whose document name differs is treated as not found.
        if (_jobs.TryGetValue((printerId, windowsJobId), out var observation)
            && observation.DocumentName == documentName)
        {
            var now = _timeProvider.GetUtcNow();
            if (_autoCompleteAfter is { } limit
                && observation.Status is GatewayJobStatus.Queued or GatewayJobStatus.Processing
                && now - observation.ObservedAtUtc >= limit)
            {
                observation = observation with
                {
                    Status = GatewayJobStatus.CompletedReported,
                    PagesPrinted = observation.TotalPages,
                    ObservedAtUtc = now,
                    RawStatus = "SIM_COMPLETEDREPORTED"
                };
                _jobs[(printerId, windowsJobId)] = observation;
            }
            // Only the returned copy carries the current time; the stored record keeps its own
            // timestamp.
            return Task.FromResult(observation with { ObservedAtUtc = now });
        }

        // 编号对但文档名不符视为被他人重用，按"未找到"处理
        return Task.FromResult(new GatewayJobObservation(
            printerId, windowsJobId, documentName, GatewayJobStatus.NotFound,
            null, null, _timeProvider.GetUtcNow(), "SIM_NOT_FOUND"));
    }

    public Task<IReadOnlyList<GatewayJobObservation>> FindByDocumentNameAsync(
        string printerId,
        string documentName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<GatewayJobObservation>>(
            _jobs.Values.Where(item => item.PrinterId == printerId && item.DocumentName == documentName)
                .OrderBy(item => item.WindowsJobId).ToArray());
    }

    public Task<long> GetQueuedImpressionsAsync(
        string printerId,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult((long)_jobs.Values
            .Where(item => item.PrinterId == printerId
                && item.Status is GatewayJobStatus.Queued or GatewayJobStatus.Processing)
            .Sum(item => Math.Max(0, (item.TotalPages ?? 0) - (item.PagesPrinted ?? 0))));
    }

    public Task<bool> CancelAsync(
        string printerId,
        int windowsJobId,
        CancellationToken cancellationToken = default)
    {
        // Any known job can be marked cancelled, including one already completed.
        if (!_jobs.TryGetValue((printerId, windowsJobId), out var observation))
            return Task.FromResult(false);
        _jobs[(printerId, windowsJobId)] = observation with
        {
            Status = GatewayJobStatus.CancelledConfirmed,
            ObservedAtUtc = _timeProvider.GetUtcNow(),
            RawStatus = "SIM_CANCELLED"
        };
        return Task.FromResult(true);
    }

    /// <summary>测试与演示用：直接推进模拟作业状态。</summary>
    public bool Advance(string printerId, int jobId, GatewayJobStatus status, int? pagesPrinted = null)
    {
        if (!_jobs.TryGetValue((printerId, jobId), out var observation)) return false;
        _jobs[(printerId, jobId)] = observation with
        {
            Status = status,
            PagesPrinted = pagesPrinted ?? observation.PagesPrinted,
            ObservedAtUtc = _timeProvider.GetUtcNow(),
            RawStatus = $"SIM_{status.ToString().ToUpperInvariant()}"
        };
        return true;
    }
}
