/*
 * Exposes print-workspace operations to MCP clients. Each public call but status reads the current
 * policy and refuses when MCP is disabled. It then validates client paths and settings and builds
 * the needed domain service for that one call from the injected collaborators, and it maps domain
 * validation failures to coded McpOperationExceptions. Paired capability providers and gateways
 * let each call choose between simulation and physical printing. Physical prints and reprints must
 * also pass the submission policy and a user approval prompt, with both the approval and the
 * refusal written to the store as events. Running executions are kept per batch in a concurrent
 * map so pause and cancel can reach them, and each mutating call reports to an optional activity
 * recorder.
 */
using System.Collections.Concurrent;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// MCP-safe facade over BatchFreezeService / BatchPreviewService / PrintExecutionService / ReprintService /
/// HistoryExporter. Physical print requires explicit MCP policy, the submission policy check and user approval.
/// Facade responses are small DTOs.
/// </summary>
public sealed class McpWorkspaceFacade : IMcpWorkspaceFacade
{
    /// <summary>Maximum number of recent events returned in a batch status detail.</summary>
    private const int MaxRecentEvents = 100;

    /// <summary>
    /// Read on every call instead of once at construction, so a change to enablement or
    /// simulation-only applies from the next request without rebuilding the facade.
    /// </summary>
    private readonly Func<McpPolicySnapshot> _getPolicy;
    private readonly IPrintStore _store;
    private readonly ISourceArchive _archive;
    private readonly IDocumentAnalyzer _analyzer;
    private readonly IDocumentRenderer _renderer;
    /// <summary>
    /// The simulated provider and gateway are used when a request or the policy asks for
    /// simulation. They are also always used by simulate, and by cancel when no active execution
    /// exists.
    /// </summary>
    private readonly IPrinterCapabilityProvider _physicalCapabilities;
    private readonly IPrinterCapabilityProvider _simulatedCapabilities;
    private readonly IPrintGateway _physicalGateway;
    private readonly IPrintGateway _simulatedGateway;
    private readonly ISplitPlanner _splitPlanner;
    private readonly IPrintScheduler _scheduler;
    private readonly IHistoryExporter _historyExporter;
    private readonly IPrintSubmissionPolicy _submissionPolicy;
    private readonly IMcpLicenseStatusProvider _licenseStatusProvider;
    private readonly IMcpApprovalPrompt _approvalPrompt;
    private readonly IMcpTemplateReader _templateReader;
    /// <summary>
    /// Optional. When null, printer listings carry null advisory tags and RecordActivity does
    /// nothing.
    /// </summary>
    private readonly IMcpPrinterAdvisor? _printerAdvisor;
    private readonly IMcpActivityRecorder? _activityRecorder;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Executions started by this instance, keyed by batch id. An entry is added just before
    /// StartAsync and removed in a finally block only if it still maps to that same instance, so a
    /// newer run for the batch is not evicted.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PrintExecutionService> _activeExecutions = new();
    /// <summary>
    /// Fallback consulted by pause and cancel when this instance's map has no execution for the
    /// batch.
    /// </summary>
    private readonly Func<Guid, PrintExecutionService?>? _activeExecutionLookup;

    public McpWorkspaceFacade(
        Func<McpPolicySnapshot> getPolicy,
        IPrintStore store,
        ISourceArchive archive,
        IDocumentAnalyzer analyzer,
        IDocumentRenderer renderer,
        IPrinterCapabilityProvider physicalCapabilities,
        IPrinterCapabilityProvider simulatedCapabilities,
        IPrintGateway physicalGateway,
        IPrintGateway simulatedGateway,
        ISplitPlanner splitPlanner,
        IPrintScheduler scheduler,
        IHistoryExporter historyExporter,
        IPrintSubmissionPolicy submissionPolicy,
        IMcpLicenseStatusProvider licenseStatusProvider,
        IMcpApprovalPrompt approvalPrompt,
        IMcpTemplateReader templateReader,
        IMcpPrinterAdvisor? printerAdvisor = null,
        IMcpActivityRecorder? activityRecorder = null,
        TimeProvider? timeProvider = null,
        Func<Guid, PrintExecutionService?>? activeExecutionLookup = null)
    {
        _getPolicy = getPolicy;
        _store = store;
        _archive = archive;
        _analyzer = analyzer;
        _renderer = renderer;
        _physicalCapabilities = physicalCapabilities;
        _simulatedCapabilities = simulatedCapabilities;
        _physicalGateway = physicalGateway;
        _simulatedGateway = simulatedGateway;
        _splitPlanner = splitPlanner;
        _scheduler = scheduler;
        _historyExporter = historyExporter;
        _submissionPolicy = submissionPolicy;
        _licenseStatusProvider = licenseStatusProvider;
        _approvalPrompt = approvalPrompt;
        _templateReader = templateReader;
        _printerAdvisor = printerAdvisor;
        _activityRecorder = activityRecorder;
        // Every audit timestamp and the freeze-time fallback read this clock, so a test can inject
        // a fixed TimeProvider.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _activeExecutionLookup = activeExecutionLookup;
    }

    /// <summary>
    /// Does not call EnsureEnabled, so clients can read the enabled flag and license state even
    /// while MCP is disabled.
    /// </summary>
    public async Task<McpStatusSummary> GetStatusAsync(CancellationToken ct = default)
    {
        var policy = _getPolicy();
        var (licenseState, licenseChannel, authorizationUntilUtc) = await _licenseStatusProvider.GetStatusAsync(ct).ConfigureAwait(false);
        var batches = await _store.ListBatchesAsync(ct).ConfigureAwait(false);
        // The returned Paused figure counts NeedsAttention batches, while Paused batches are
        // counted here as active.
        var active = batches.Count(b => b.Status is BatchStatus.Frozen or BatchStatus.Running or BatchStatus.Paused);
        var paused = batches.Count(b => b.Status == BatchStatus.NeedsAttention);
        return new McpStatusSummary(
            policy.ProductVersion,
            policy.SimulationOnly,
            policy.Enabled,
            licenseState,
            licenseChannel,
            authorizationUntilUtc,
            active,
            paused);
    }

    public async Task<IReadOnlyList<McpPrinterInfo>> ListPrintersAsync(
        bool includeVirtual = false,
        bool includeOffline = false,
        bool useSimulation = false,
        CancellationToken ct = default)
    {
        var policy = EnsureEnabled();
        // Simulation is chosen when either the caller requests it or the policy forces it, so a
        // simulation-only build never lists physical printers.
        var provider = (useSimulation || policy.SimulationOnly) ? _simulatedCapabilities : _physicalCapabilities;
        var printers = await provider.GetPrintersAsync(ct).ConfigureAwait(false);
        // Virtual and offline printers are dropped unless their flags are set. Ordering by display
        // name, then id, both case-insensitive, keeps the output stable across calls.
        return printers
            .Where(p => includeVirtual || p.IsVirtual == false)
            .Where(p => includeOffline || p.IsOnline)
            .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.PrinterId, StringComparer.OrdinalIgnoreCase)
            .Select(p => new McpPrinterInfo(
                p.PrinterId,
                p.DisplayName,
                p.IsOnline,
                p.IsVirtual,
                p.DriverName,
                p.PortName,
                p.CapabilityHash,
                p.PaperSizes.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray(),
                p.DuplexModes.OrderBy(m => m).ToArray(),
                p.SupportsColor
                    ? [PrintColorMode.Monochrome, PrintColorMode.Color]
                    : new[] { PrintColorMode.Monochrome },
                p.FinishingModes.OrderBy(m => m).ToArray(),
                _printerAdvisor?.DescribePrinter(p)))
            .ToArray();
    }

    public async Task<IReadOnlyList<McpDocumentAnalysisResult>> AnalyzeDocumentsAsync(
        IReadOnlyList<string> paths,
        CancellationToken ct = default)
    {
        var policy = EnsureEnabled();
        // A null or empty list is rejected before any path validation, with the same message the
        // freeze path uses.
        if (paths is null || paths.Count == 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("AppSvc.Freeze.AtLeastOneFile"));
        }

        // All paths are validated before any analysis starts, so one bad path fails the whole call
        // before any file is opened.
        var validated = new string[paths.Count];
        for (var i = 0; i < paths.Count; i++)
        {
            validated[i] = McpPathGuard.ValidateInputFilePath(paths[i], policy.DataRoot, policy.AllowedDirectories);
        }

        var results = new List<McpDocumentAnalysisResult>(validated.Length);
        try
        {
            foreach (var fullPath in validated)
            {
                // Cancellation is checked per file, so a long list stops between documents;
                // results gathered so far are discarded.
                ct.ThrowIfCancellationRequested();
                var analysis = await _analyzer.AnalyzeAsync(fullPath, ct).ConfigureAwait(false);
                // The size is read after the analyzer returns, from the already-validated full
                // path.
                var info = new FileInfo(fullPath);
                results.Add(new McpDocumentAnalysisResult(
                    fullPath,
                    Path.GetFileName(fullPath),
                    analysis.Format,
                    analysis.PageCount,
                    analysis.IsProtected,
                    info.Length));
            }
        }
        catch (DomainValidationException ex)
        {
            // Only DomainValidationException is mapped. Other analyzer or file-system exceptions
            // propagate unchanged.
            throw MapDomainException(ex);
        }

        return results;
    }

    /// <summary>
    /// Builds a BatchPreviewService for this call with the chosen provider, and passes no store or
    /// archive to it.
    /// </summary>
    public async Task<McpSplitPreviewResult> PreviewSplitPlanAsync(
        McpPlanRequest request,
        CancellationToken ct = default)
    {
        var policy = EnsureEnabled();
        if (request is null)
        {
            throw new McpOperationException("VALIDATION_ERROR", "Plan request is required.");
        }

        if (request.Sources is null || request.Sources.Count == 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("AppSvc.Freeze.AtLeastOneFile"));
        }

        if (request.SelectedPrinterIds is null || request.SelectedPrinterIds.Count == 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("Domain.SplitPlanner.AtLeastOnePrinter"));
        }

        try
        {
            // Failures in path or settings validation surface as McpOperationException directly,
            // so the catch below only handles errors from the domain services.
            var drafts = BuildDraftSources(request.Sources, request.AutoSplit, policy);
            // A null chunk size keeps the default SplitPolicy. Values from 100 to 200 get a
            // two-argument policy, as BuildSplitPolicy shows.
            var splitPolicy = BuildSplitPolicy(request.ChunkSize);
            var isSimulation = request.UseSimulation || policy.SimulationOnly;
            var provider = isSimulation ? _simulatedCapabilities : _physicalCapabilities;
            var previewService = new BatchPreviewService(_analyzer, provider, _splitPlanner);
            var preview = await previewService.PreviewAsync(new FreezeBatchCommand(
                "MCP Preview",
                drafts,
                request.SelectedPrinterIds,
                splitPolicy), ct).ConfigureAwait(false);

            // ToDictionary throws if two sources share an id. A job whose source id is missing
            // gets an empty file name instead of an exception.
            var sourceNames = preview.Sources.ToDictionary(s => s.Id, s => s.FileName);
            var jobs = preview.ChildJobs
                .OrderBy(j => j.Sequence)
                .Select(j => new McpPlannedJobSummary(
                    j.Id,
                    j.SourceId,
                    sourceNames.GetValueOrDefault(j.SourceId, string.Empty),
                    j.Sequence,
                    j.PageStart,
                    j.PageEnd,
                    j.CopyStart,
                    j.CopyCount,
                    j.EstimatedImpressions,
                    j.EstimatedSheets,
                    j.CandidatePrinterIds))
                .ToArray();

            // The totals are summed from the mapped jobs, while TotalCopies comes from the preview
            // itself.
            return new McpSplitPreviewResult(
                preview.PreviewId,
                isSimulation,
                preview.Sources.Count,
                jobs.Length,
                preview.TotalCopies,
                jobs.Sum(j => j.EstimatedImpressions),
                jobs.Sum(j => j.EstimatedSheets),
                preview.SelectedPrinters.Select(p => p.PrinterId).ToArray(),
                jobs);
        }
        catch (DomainValidationException ex)
        {
            throw MapDomainException(ex);
        }
    }

    public async Task<IReadOnlyList<McpBatchSummary>> ListBatchesAsync(
        int limit = 20,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        // Zero or negative limits are rejected instead of returning an empty list.
        if (limit <= 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", "Batch list limit must be positive.");
        }

        var batches = await _store.ListBatchesAsync(ct).ConfigureAwait(false);
        // Newest batches come first, and the limit is applied before mapping, so at most limit
        // DTOs are built.
        return batches
            .OrderByDescending(b => b.CreatedAtUtc)
            .Take(limit)
            .Select(b => new McpBatchSummary(
                b.Id,
                b.Name,
                b.Status,
                b.CreatedAtUtc,
                b.FrozenAtUtc,
                b.TotalPages,
                b.TotalCopies,
                b.PrinterPool))
            .ToArray();
    }

    /// <summary>
    /// Returns null for an unknown batch, unlike export, simulate, print and control calls, which
    /// raise NOT_FOUND.
    /// </summary>
    public async Task<McpBatchDetail?> GetBatchStatusAsync(Guid batchId, CancellationToken ct = default)
    {
        EnsureEnabled();
        var snapshot = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false);
        if (snapshot is null)
        {
            return null;
        }

        // ToDictionary throws on duplicate source ids. Unknown source ids map to an empty file
        // name.
        var sourceNames = snapshot.Sources.ToDictionary(s => s.Id, s => s.FileName);
        var children = snapshot.ChildJobs
            .OrderBy(j => j.Sequence)
            .Select(j => new McpChildJobSummary(
                j.Id,
                j.SourceId,
                sourceNames.GetValueOrDefault(j.SourceId, string.Empty),
                j.Sequence,
                j.PageStart,
                j.PageEnd,
                j.CopyStart,
                j.CopyCount,
                j.EstimatedImpressions,
                j.EstimatedSheets,
                j.AssignedPrinterId,
                j.Status,
                j.CandidatePrinterIds))
            .ToArray();

        // Attempts are ordered oldest first by creation time, with ties broken by attempt number.
        var attempts = snapshot.Attempts
            .OrderBy(a => a.CreatedAtUtc)
            .ThenBy(a => a.AttemptNumber)
            .Select(a => new McpAttemptSummary(
                a.Id,
                a.ChildJobId,
                a.AttemptNumber,
                a.Status,
                a.DocumentName,
                a.PrinterId,
                a.WindowsJobId,
                a.CreatedAtUtc,
                a.SubmittedAtUtc,
                a.UpdatedAtUtc,
                a.ErrorCode,
                a.ErrorMessage))
            .ToArray();

        // Events are ordered newest first and capped at MaxRecentEvents, so older history is
        // trimmed from the detail but stays in the store.
        var recentEvents = snapshot.Events
            .OrderByDescending(e => e.OccurredAtUtc)
            .Take(MaxRecentEvents)
            .Select(e => new McpEventSummary(
                e.Id,
                e.ChildJobId,
                e.AttemptId,
                e.OccurredAtUtc,
                e.EventType,
                e.Message,
                e.OperatorReason))
            .ToArray();

        return new McpBatchDetail(
            snapshot.Batch.Id,
            snapshot.Batch.Name,
            snapshot.Batch.Status,
            snapshot.Batch.CreatedAtUtc,
            snapshot.Batch.FrozenAtUtc,
            snapshot.Batch.TotalPages,
            snapshot.Batch.TotalCopies,
            snapshot.CountScheduledImpressions(),
            snapshot.Batch.PrinterPool,
            children,
            attempts,
            recentEvents);
    }

    public async Task<IReadOnlyList<McpTemplateInfo>> ListTemplatesAsync(CancellationToken ct = default)
    {
        EnsureEnabled();
        return await _templateReader.ListTemplatesAsync(ct).ConfigureAwait(false);
    }

    public async Task<McpExportResult> ExportBatchReportAsync(
        Guid batchId,
        string destinationPath,
        ExportFormat format,
        CancellationToken ct = default)
    {
        var policy = EnsureEnabled();
        // Enum.IsDefined rejects a numeric value cast to ExportFormat that names no member, for
        // example (ExportFormat)99.
        if (!Enum.IsDefined(format))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Unsupported export format: {format}");
        }

        // The destination is validated before the batch lookup, so a bad path fails even for an
        // unknown batch id.
        var validatedPath = McpPathGuard.ValidateExportDestinationPath(
            destinationPath, policy.DataRoot, policy.AllowedDirectories, policy.DefaultExportDirectory, format);

        var batch = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false);
        if (batch is null)
        {
            throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));
        }

        // BytesWritten is the length of the file on disk after the exporter returns, not a count
        // reported by the exporter.
        await _historyExporter.ExportAsync(batchId, validatedPath, format, ct).ConfigureAwait(false);
        var info = new FileInfo(validatedPath);
        return new McpExportResult(batchId, validatedPath, format, info.Length);
    }

    public async Task<McpFreezeResult> FreezeBatchAsync(
        McpFreezeRequest request,
        string? clientName,
        CancellationToken ct = default)
    {
        var policy = EnsureEnabled();
        // Blank or missing client names become "unknown-client" and are trimmed otherwise. The
        // same value goes into audit events and activity records.
        var client = NormalizeClientName(clientName);
        if (request is null)
        {
            throw new McpOperationException("VALIDATION_ERROR", "Freeze request is required.");
        }

        if (request.Sources is null || request.Sources.Count == 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("AppSvc.Freeze.AtLeastOneFile"));
        }

        if (request.SelectedPrinterIds is null || request.SelectedPrinterIds.Count == 0)
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("Domain.SplitPlanner.AtLeastOnePrinter"));
        }

        try
        {
            var drafts = BuildDraftSources(request.Sources, request.AutoSplit, policy);
            var splitPolicy = BuildSplitPolicy(request.ChunkSize);
            var isSimulation = request.UseSimulation || policy.SimulationOnly;
            var provider = isSimulation ? _simulatedCapabilities : _physicalCapabilities;
            // A fresh freeze service is built per call around the provider chosen for simulation
            // or physical use, the shared store and the clock.
            var freezeService = new BatchFreezeService(_archive, _analyzer, provider, _splitPlanner, _store, _timeProvider);
            var aggregate = await freezeService.FreezeAsync(new FreezeBatchCommand(
                request.Name,
                drafts,
                request.SelectedPrinterIds,
                splitPolicy), ct).ConfigureAwait(false);

            // The audit event is attached to the new batch id with no child or attempt id, and it
            // is written only after FreezeAsync has returned.
            await _store.AddEventAsync(new PrintEvent(
                Guid.NewGuid(),
                aggregate.Batch.Id,
                null,
                null,
                _timeProvider.GetUtcNow(),
                "McpFreeze",
                SR.Format("Mcp.Audit.Freeze", client)), ct).ConfigureAwait(false);

            // The impression total is summed from the frozen child jobs, because the batch record
            // exposes copies but not impressions.
            var estimatedImpressions = aggregate.ChildJobs.Sum(j => j.EstimatedImpressions);
            RecordActivity(client, "freeze_batch", true, $"{aggregate.Batch.Name} ({aggregate.ChildJobs.Count} jobs)");
            return new McpFreezeResult(
                aggregate.Batch.Id,
                aggregate.Batch.Name,
                aggregate.Batch.Status,
                aggregate.Batch.FrozenAtUtc ?? _timeProvider.GetUtcNow(),
                aggregate.Sources.Count,
                aggregate.ChildJobs.Count,
                aggregate.Batch.TotalCopies,
                estimatedImpressions,
                aggregate.Batch.PrinterPool);
        }
        catch (DomainValidationException ex)
        {
            // Only domain validation failures are recorded as failed activity. The request checks
            // above throw without a record.
            RecordActivity(client, "freeze_batch", false, ex.Message);
            throw MapDomainException(ex);
        }
    }

    public async Task<McpExecutionSummary> SimulateBatchAsync(
        Guid batchId,
        string? clientName,
        IProgress<ExecutionProgress>? progress = null,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        var client = NormalizeClientName(clientName);
        // Rejects a simulated gateway that reports real printing, so simulate can never submit
        // physical jobs. The error is INTERNAL_ERROR, not a client validation error.
        if (!_simulatedGateway.IsSimulation)
        {
            throw new McpOperationException("INTERNAL_ERROR", "Simulated gateway must have IsSimulation == true.");
        }

        // The snapshot is kept as the fallback for the impression count if the batch cannot be
        // reloaded after the run.
        var snapshot = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false)
            ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));

        // The audit event is written before the run starts, so it exists even if execution later
        // fails.
        await _store.AddEventAsync(new PrintEvent(
            Guid.NewGuid(),
            batchId,
            null,
            null,
            _timeProvider.GetUtcNow(),
            "McpSimulate",
            SR.Format("Mcp.Audit.Simulate", client)), ct).ConfigureAwait(false);

        // Unlike the physical path, this service is built without the submission policy and with
        // the simulated provider and gateway.
        var execution = new PrintExecutionService(
            _store,
            _archive,
            _renderer,
            _simulatedCapabilities,
            _simulatedGateway,
            _scheduler,
            _timeProvider);
        // Bridges the service's event to the caller's IProgress. It is removed in finally, so the
        // service keeps no reference to the caller's progress after the call.
        EventHandler<ExecutionProgress>? forwarder = progress is null
            ? null
            : (_, update) => progress.Report(update);
        if (forwarder is not null)
        {
            execution.ProgressChanged += forwarder;
        }

        // Registered before starting so a concurrent pause or cancel can find the run. A batch that
        // already has a registered run is refused, so that run stays reachable.
        // The refused service is discarded unstarted, so its forwarder needs no removal.
        if (!_activeExecutions.TryAdd(batchId, execution))
        {
            throw new McpOperationException("VALIDATION_ERROR", "An execution is already running for this batch.");
        }
        try
        {
            var result = await execution.StartAsync(new StartBatchCommand(batchId, PhysicalSubmissionAuthorized: false), ct)
                .ConfigureAwait(false);
            var updated = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false);
            // Recounted from the stored batch after the run, since execution may change what is
            // scheduled.
            var scheduled = updated?.CountScheduledImpressions() ?? snapshot.CountScheduledImpressions();
            RecordActivity(client, "simulate_batch", true, $"{batchId:D} -> {result.Status}");
            return new McpExecutionSummary(
                result.BatchId,
                result.Status,
                true,
                result.CompletedJobs,
                result.AttentionJobs,
                result.CancelledJobs,
                scheduled);
        }
        catch (DomainValidationException ex)
        {
            RecordActivity(client, "simulate_batch", false, ex.Message);
            throw MapDomainException(ex);
        }
        finally
        {
            // The KeyValuePair overload removes the entry only if it still maps to this execution,
            // leaving any newer registration intact.
            _activeExecutions.TryRemove(KeyValuePair.Create(batchId, execution));
            if (forwarder is not null)
            {
                execution.ProgressChanged -= forwarder;
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order: policy switch, simulation-only build, batch status, printer
    /// pool, submission policy, and then user approval. Only after approval are audit and execution
    /// steps taken, so nothing prints unless every check passes.
    /// </summary>
    public async Task<McpPhysicalPrintResult> RequestPhysicalPrintAsync(
        Guid batchId,
        string? clientName,
        IProgress<ExecutionProgress>? progress = null,
        CancellationToken ct = default)
    {
        var policy = EnsureEnabled();
        var client = NormalizeClientName(clientName);
        // Refused before any store access. The refusal is recorded as activity with the error code
        // as its summary.
        if (!policy.AllowPhysicalPrintRequests)
        {
            RecordActivity(client, "request_physical_print", false, "PHYSICAL_DISABLED");
            throw new McpOperationException(
                "PHYSICAL_DISABLED",
                SR.Get("Mcp.Error.PhysicalDisabled"));
        }

        // Also refuses when the injected physical gateway itself reports simulation, so a
        // misconfigured build cannot claim a physical print.
        if (policy.SimulationOnly || _physicalGateway.IsSimulation)
        {
            RecordActivity(client, "request_physical_print", false, "SIMULATION_ONLY_BUILD");
            throw new McpOperationException(
                "SIMULATION_ONLY_BUILD",
                SR.Get("Mcp.Error.SimulationOnly"));
        }

        var snapshot = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false)
            ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));
        // Only Frozen, Paused and NeedsAttention batches may start, so a batch whose stored status
        // is Running or Archived is refused here. These refusals, and the pool check below, are
        // not recorded as activity.
        if (snapshot.Batch.Status is not (BatchStatus.Frozen or BatchStatus.Paused or BatchStatus.NeedsAttention))
        {
            throw new McpOperationException(
                "VALIDATION_ERROR",
                SR.Format("AppSvc.Exec.InvalidBatchStatusToStart", snapshot.Batch.Status));
        }

        var physicalPrinters = await _physicalCapabilities.GetPrintersAsync(ct).ConfigureAwait(false);
        // At least one pool id must match, case-insensitively, a non-virtual printer known to the
        // physical provider. Online state is not checked here.
        if (!snapshot.Batch.PrinterPool.Any(poolId => physicalPrinters.Any(printer =>
                printer.IsVirtual == false &&
                string.Equals(printer.PrinterId, poolId, StringComparison.OrdinalIgnoreCase))))
        {
            throw new McpOperationException(
                "VALIDATION_ERROR",
                SR.Get("AppSvc.Exec.NoCompatibleOnlinePaused"));
        }

        try
        {
            // Runs before the prompt, so the user is never asked to approve a batch the submission
            // policy would refuse.
            await _submissionPolicy.EnsureAllowedAsync(snapshot, ct).ConfigureAwait(false);
        }
        catch (DomainValidationException ex)
        {
            RecordActivity(client, "request_physical_print", false, ex.Message);
            // Failures here always map to LEASE_EXPIRED or LICENSE_REQUIRED, never to
            // VALIDATION_ERROR.
            throw MapLicenseException(ex);
        }

        // Taken before approval and reused as the fallback count. Math.Min caps it, so the checked
        // cast cannot overflow; for example, 3,000,000,000 impressions are shown as 2,147,483,647.
        var totalScheduledImpressions = snapshot.CountScheduledImpressions();
        var request = new McpPhysicalApprovalRequest(
            client,
            snapshot.Batch.Id,
            snapshot.Batch.Name,
            snapshot.Sources.Count,
            snapshot.Batch.TotalCopies,
            checked((int)Math.Min(int.MaxValue, totalScheduledImpressions)),
            snapshot.Batch.PrinterPool,
            snapshot.Sources.Select(s => s.FileName).ToArray());

        // Any outcome other than Approved counts as a decline, including timeouts and an
        // unavailable UI.
        var outcome = await _approvalPrompt.RequestPhysicalPrintApprovalAsync(request, ct).ConfigureAwait(false);
        if (outcome != McpApprovalOutcome.Approved)
        {
            // The decline is audited with its outcome before the exception is raised, so refusals
            // stay visible in the batch history.
            await _store.AddEventAsync(new PrintEvent(
                Guid.NewGuid(),
                batchId,
                null,
                null,
                _timeProvider.GetUtcNow(),
                "McpPhysicalDeclined",
                SR.Format("Mcp.Audit.PhysicalDeclined", client, outcome)), ct).ConfigureAwait(false);
            RecordActivity(client, "request_physical_print", false, $"Declined ({outcome})");
            throw CreateApprovalRejectedException(outcome);
        }

        // The approval is audited before execution starts, so it stays recorded even if the run
        // fails.
        await _store.AddEventAsync(new PrintEvent(
            Guid.NewGuid(),
            batchId,
            null,
            null,
            _timeProvider.GetUtcNow(),
            "McpPhysicalApproved",
            SR.Format("Mcp.Audit.PhysicalApproved", client)), ct).ConfigureAwait(false);

        // Unlike the simulation path, this service also receives the submission policy.
        var execution = new PrintExecutionService(
            _store,
            _archive,
            _renderer,
            _physicalCapabilities,
            _physicalGateway,
            _scheduler,
            _timeProvider,
            _submissionPolicy);
        EventHandler<ExecutionProgress>? forwarder = progress is null
            ? null
            : (_, update) => progress.Report(update);
        if (forwarder is not null)
        {
            execution.ProgressChanged += forwarder;
        }

        _activeExecutions[batchId] = execution;
        try
        {
            // Starts with PhysicalSubmissionAuthorized set to true, where simulation passes false.
            var result = await execution.StartAsync(new StartBatchCommand(batchId, PhysicalSubmissionAuthorized: true), ct)
                .ConfigureAwait(false);
            var updated = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false);
            // Falls back to the count taken before approval if the batch cannot be reloaded.
            var scheduled = updated?.CountScheduledImpressions() ?? totalScheduledImpressions;
            RecordActivity(client, "request_physical_print", true, $"{batchId:D} -> {result.Status}");
            return new McpPhysicalPrintResult(
                result.BatchId,
                result.Status,
                McpApprovalOutcome.Approved,
                result.CompletedJobs,
                result.AttentionJobs,
                result.CancelledJobs,
                scheduled);
        }
        catch (DomainValidationException ex)
        {
            RecordActivity(client, "request_physical_print", false, ex.Message);
            // Messages containing BETA_, EXPIRED or RENEWAL get license error codes; other
            // failures map to NOT_FOUND or VALIDATION_ERROR.
            throw IsLicenseFailureMessage(ex.Message)
                ? MapLicenseException(ex)
                : MapDomainException(ex);
        }
        finally
        {
            _activeExecutions.TryRemove(KeyValuePair.Create(batchId, execution));
            if (forwarder is not null)
            {
                execution.ProgressChanged -= forwarder;
            }
        }
    }

    public async Task<McpBatchControlResult> PauseBatchAsync(
        Guid batchId,
        string? clientName,
        string? reason,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        var client = NormalizeClientName(clientName);
        // A blank reason gets a default text, so the audit event and operator reason are never
        // empty.
        var trimmedReason = string.IsNullOrWhiteSpace(reason) ? "MCP pause requested" : reason.Trim();

        var snapshot = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false)
            ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));
        var previousStatus = snapshot.Batch.Status;

        // Looked up before the event is written, so the result reports whether a live run existed
        // at the time of the request.
        var active = FindActiveExecution(batchId);
        // The audit event is written before acting, so a pause that then fails still leaves an
        // McpPause record.
        await _store.AddEventAsync(new PrintEvent(
            Guid.NewGuid(),
            batchId,
            null,
            null,
            _timeProvider.GetUtcNow(),
            "McpPause",
            SR.Format("Mcp.Audit.Pause", client, trimmedReason),
            trimmedReason), ct).ConfigureAwait(false);

        try
        {
            // A live execution pauses itself. Without one, only a stored Running status is changed
            // to Paused, and any other status is left unchanged, which the result then shows.
            if (active is not null)
            {
                await active.PauseAsync(batchId, ct).ConfigureAwait(false);
            }
            else if (previousStatus == BatchStatus.Running)
            {
                await _store.UpdateBatchStatusAsync(batchId, BatchStatus.Paused, ct).ConfigureAwait(false);
            }
        }
        catch (DomainValidationException ex)
        {
            RecordActivity(client, "pause_batch", false, ex.Message);
            throw MapDomainException(ex);
        }

        // The status is re-read after acting. If the batch has vanished, the previous status is
        // reported.
        var updated = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false);
        var currentStatus = updated?.Batch.Status ?? previousStatus;
        RecordActivity(client, "pause_batch", true, $"{batchId:D}: {previousStatus} -> {currentStatus}");
        return new McpBatchControlResult(batchId, previousStatus, currentStatus, "Pause", active is not null);
    }

    public async Task<McpBatchControlResult> CancelBatchAsync(
        Guid batchId,
        string? clientName,
        string? reason,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        var client = NormalizeClientName(clientName);
        // A blank reason gets a default text, as in pause.
        var trimmedReason = string.IsNullOrWhiteSpace(reason) ? "MCP cancel requested" : reason.Trim();

        var snapshot = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false)
            ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));
        var previousStatus = snapshot.Batch.Status;

        // The lookup checks this instance's map first, then the optional external lookup.
        var active = FindActiveExecution(batchId);
        // Written before cancelling, so the request is audited even if cancellation fails.
        await _store.AddEventAsync(new PrintEvent(
            Guid.NewGuid(),
            batchId,
            null,
            null,
            _timeProvider.GetUtcNow(),
            "McpCancel",
            SR.Format("Mcp.Audit.Cancel", client, trimmedReason),
            trimmedReason), ct).ConfigureAwait(false);

        try
        {
            // Without a live execution, a one-off service built on the simulated provider and
            // gateway is used only to cancel pending jobs.
            var executor = active
                ?? new PrintExecutionService(
                    _store,
                    _archive,
                    _renderer,
                    _simulatedCapabilities,
                    _simulatedGateway,
                    _scheduler,
                    _timeProvider);
            await executor.CancelPendingAsync(batchId, ct).ConfigureAwait(false);
        }
        catch (DomainValidationException ex)
        {
            RecordActivity(client, "cancel_batch", false, ex.Message);
            throw MapDomainException(ex);
        }

        // The status is re-read after cancelling, falling back to the previous status if the batch
        // cannot be loaded.
        var updated = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false);
        var currentStatus = updated?.Batch.Status ?? previousStatus;
        RecordActivity(client, "cancel_batch", true, $"{batchId:D}: {previousStatus} -> {currentStatus}");
        return new McpBatchControlResult(batchId, previousStatus, currentStatus, "Cancel", active is not null);
    }

    public async Task<IReadOnlyList<McpAttentionItem>> ListAttentionItemsAsync(
        Guid? batchId = null,
        CancellationToken ct = default)
    {
        EnsureEnabled();
        var snapshots = new List<BatchSnapshot>();
        // With an explicit id, the batch is inspected whatever its status. Without one, only
        // NeedsAttention batches are scanned, newest first, and batches deleted between listing and
        // loading are skipped.
        if (batchId is Guid id)
        {
            var snapshot = await _store.GetBatchAsync(id, ct).ConfigureAwait(false)
                ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));
            snapshots.Add(snapshot);
        }
        else
        {
            var batches = await _store.ListBatchesAsync(ct).ConfigureAwait(false);
            foreach (var b in batches.Where(b => b.Status == BatchStatus.NeedsAttention).OrderByDescending(b => b.CreatedAtUtc))
            {
                var snapshot = await _store.GetBatchAsync(b.Id, ct).ConfigureAwait(false);
                if (snapshot is not null)
                {
                    snapshots.Add(snapshot);
                }
            }
        }

        var items = new List<McpAttentionItem>();
        foreach (var snapshot in snapshots)
        {
            var sourceNames = snapshot.Sources.ToDictionary(s => s.Id, s => s.FileName);
            // Only jobs waiting on an operator are included: FailedConfirmed, or
            // Unknown whose outcome is unknown.
            var attentionChildren = snapshot.ChildJobs
                .Where(j => (j.Status is ChildJobStatus.FailedConfirmed or ChildJobStatus.Unknown))
                .OrderBy(j => j.Sequence)
                .ToArray();
            foreach (var child in attentionChildren)
            {
                // The latest attempt is picked by highest attempt number, not by timestamp. It is
                // null when the job was never attempted.
                var lastAttempt = snapshot.Attempts
                    .Where(a => a.ChildJobId == child.Id)
                    .OrderByDescending(a => a.AttemptNumber)
                    .FirstOrDefault();

                items.Add(new McpAttentionItem(
                    snapshot.Batch.Id,
                    snapshot.Batch.Name,
                    child.Id,
                    sourceNames.GetValueOrDefault(child.SourceId, string.Empty),
                    child.Sequence,
                    child.Status,
                    child.AssignedPrinterId ?? lastAttempt?.PrinterId,
                    lastAttempt?.Id,
                    lastAttempt?.WindowsJobId,
                    lastAttempt?.DocumentName,
                    lastAttempt?.ErrorCode,
                    lastAttempt?.ErrorMessage,
                    CanReprint: child.Status != ChildJobStatus.Unknown));
            }
        }

        return items;
    }

    public async Task<McpReprintResult> RequestReprintAsync(
        Guid batchId,
        Guid childJobId,
        string reason,
        string? clientName,
        CancellationToken ct = default)
    {
        var policy = EnsureEnabled();
        var client = NormalizeClientName(clientName);
        // The reason is required because it is stored on both audit events and passed to the
        // reprint service.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("AppSvc.Reprint.ReasonRequired"));
        }

        var trimmedReason = reason.Trim();
        var snapshot = await _store.GetBatchAsync(batchId, ct).ConfigureAwait(false)
            ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.BatchNotFound"));

        // SingleOrDefault throws if two jobs share the id; a missing id raises NOT_FOUND.
        var child = snapshot.ChildJobs.SingleOrDefault(j => j.Id == childJobId)
            ?? throw new McpOperationException("NOT_FOUND", SR.Get("Infra.Common.ChildJobNotFound"));

        // Checked first and recorded as activity. A job with an unknown outcome can never be
        // reprinted through this call, whatever the batch state.
        if (child.Status == ChildJobStatus.Unknown)
        {
            RecordActivity(client, "request_reprint", false, "UNKNOWN_AUTO_REPRINT_FORBIDDEN");
            throw new McpOperationException("UNKNOWN_AUTO_REPRINT_FORBIDDEN", SR.Get("Mcp.Error.UnknownAutoReprintForbidden"));
        }

        // Running and Archived batches refuse reprints before the job's own state is checked.
        if (snapshot.Batch.Status is BatchStatus.Running or BatchStatus.Archived)
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("AppSvc.Reprint.BatchStateNotAllowed"));
        }

        // Only jobs in a final or operator-wait state can be reprinted; pending or in-progress
        // jobs are refused.
        if (child.Status is not (ChildJobStatus.CompletedReported or ChildJobStatus.FailedConfirmed or ChildJobStatus.CancelledConfirmed))
        {
            throw new McpOperationException("VALIDATION_ERROR", SR.Get("AppSvc.Reprint.JobStateNotAllowed"));
        }

        // The submission policy is checked only when physical printing is possible;
        // simulation-only builds skip it.
        if (!policy.SimulationOnly && _physicalGateway.IsSimulation == false)
        {
            try
            {
                await _submissionPolicy.EnsureAllowedAsync(snapshot, ct).ConfigureAwait(false);
            }
            catch (DomainValidationException ex)
            {
                RecordActivity(client, "request_reprint", false, ex.Message);
                throw MapLicenseException(ex);
            }
        }

        var source = snapshot.Sources.FirstOrDefault(s => s.Id == child.SourceId);
        // The approval lists the assigned printer when there is one; otherwise it lists all
        // candidate printers for the job.
        var approvalPrinters = child.AssignedPrinterId is not null
            ? (IReadOnlyList<string>)new[] { child.AssignedPrinterId }
            : child.CandidatePrinterIds;
        var sourceNames = source is null
            ? Array.Empty<string>()
            : new[] { source.FileName };

        // Describes one source with the child's copy count and impressions, clamped to
        // int.MaxValue as in the batch print. It is flagged as a reprint with the reason attached.
        var approvalRequest = new McpPhysicalApprovalRequest(
            client,
            snapshot.Batch.Id,
            snapshot.Batch.Name,
            1,
            child.CopyCount,
            checked((int)Math.Min(int.MaxValue, child.EstimatedImpressions)),
            approvalPrinters,
            sourceNames,
            IsReprint: true,
            trimmedReason);

        var outcome = await _approvalPrompt.RequestPhysicalPrintApprovalAsync(approvalRequest, ct).ConfigureAwait(false);
        if (outcome != McpApprovalOutcome.Approved)
        {
            // This audit event carries the child job id and the reason, unlike the batch-level
            // decline event.
            await _store.AddEventAsync(new PrintEvent(
                Guid.NewGuid(),
                batchId,
                childJobId,
                null,
                _timeProvider.GetUtcNow(),
                "McpPhysicalDeclined",
                SR.Format("Mcp.Audit.PhysicalDeclined", client, outcome),
                trimmedReason), ct).ConfigureAwait(false);
            RecordActivity(client, "request_reprint", false, $"Declined ({outcome})");
            throw CreateApprovalRejectedException(outcome);
        }

        // Approval is audited with the child id and reason before the reprint is created.
        await _store.AddEventAsync(new PrintEvent(
            Guid.NewGuid(),
            batchId,
            childJobId,
            null,
            _timeProvider.GetUtcNow(),
            "McpPhysicalApproved",
            SR.Format("Mcp.Audit.PhysicalApproved", client),
            trimmedReason), ct).ConfigureAwait(false);

        try
        {
            // A reprint is created only after approval. The result reports the new child job's id,
            // sequence and status; this call does not start printing.
            var reprintService = new ReprintService(_store, _timeProvider);
            var newChild = await reprintService.CreateAsync(batchId, childJobId, trimmedReason, ct).ConfigureAwait(false);
            RecordActivity(client, "request_reprint", true, $"{childJobId:D} -> {newChild.Id:D}");
            return new McpReprintResult(
                batchId,
                childJobId,
                newChild.Id,
                newChild.Sequence,
                newChild.Status,
                McpApprovalOutcome.Approved);
        }
        catch (DomainValidationException ex)
        {
            RecordActivity(client, "request_reprint", false, ex.Message);
            throw MapDomainException(ex);
        }
    }

    /// <summary>
    /// Returns the policy it checked, so a caller works with the same snapshot instead of reading
    /// the delegate again.
    /// </summary>
    private McpPolicySnapshot EnsureEnabled()
    {
        var policy = _getPolicy();
        if (!policy.Enabled)
        {
            throw new McpOperationException("MCP_DISABLED", SR.Get("Mcp.Error.Disabled"));
        }

        return policy;
    }

    /// <summary>
    /// This instance's own runs take priority over the external lookup, which is used only when the
    /// map has no entry.
    /// </summary>
    private PrintExecutionService? FindActiveExecution(Guid batchId)
    {
        if (_activeExecutions.TryGetValue(batchId, out var service))
        {
            return service;
        }

        return _activeExecutionLookup?.Invoke(batchId);
    }

    /// <summary>
    /// Each source is forced to print whole when its spec asks for it or when auto-split is off.
    /// For example, AutoSplit false forces every source whole whatever its own flag.
    /// </summary>
    private static DraftSourceRequest[] BuildDraftSources(
        IReadOnlyList<McpSourceSpec> sources,
        bool autoSplit,
        McpPolicySnapshot policy)
    {
        var drafts = new DraftSourceRequest[sources.Count];
        for (var i = 0; i < sources.Count; i++)
        {
            // A null entry fails the whole request. Paths are validated against the policy's data
            // root and allowed directories.
            var spec = sources[i] ?? throw new McpOperationException("VALIDATION_ERROR", "Source entry cannot be null.");
            var validatedPath = McpPathGuard.ValidateInputFilePath(spec.Path, policy.DataRoot, policy.AllowedDirectories);
            var settings = BuildPrintSettings(spec);
            drafts[i] = new DraftSourceRequest(validatedPath, spec.Copies, settings, ForceWholeDocument: spec.ForceWholeDocument || !autoSplit);
        }

        return drafts;
    }

    /// <summary>
    /// Enum.IsDefined rejects numeric values cast to these enums that name no member, before any
    /// settings object is built.
    /// </summary>
    private static PrintSettings BuildPrintSettings(McpSourceSpec spec)
    {
        if (!Enum.IsDefined(spec.Orientation))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Invalid orientation: {spec.Orientation}");
        }

        if (!Enum.IsDefined(spec.Duplex))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Invalid duplex mode: {spec.Duplex}");
        }

        if (!Enum.IsDefined(spec.ColorMode))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Invalid color mode: {spec.ColorMode}");
        }

        if (!Enum.IsDefined(spec.Finishing))
        {
            throw new McpOperationException("VALIDATION_ERROR", $"Invalid finishing mode: {spec.Finishing}");
        }

        // A blank paper size falls back to A4, blank paper source and media type become null, and
        // any other value is trimmed.
        var settings = new PrintSettings(
            string.IsNullOrWhiteSpace(spec.PaperSize) ? "A4" : spec.PaperSize.Trim(),
            spec.Orientation,
            spec.Duplex,
            spec.ColorMode,
            string.IsNullOrWhiteSpace(spec.PaperSource) ? null : spec.PaperSource.Trim(),
            string.IsNullOrWhiteSpace(spec.MediaType) ? null : spec.MediaType.Trim(),
            spec.Finishing,
            spec.Collate);
        // Domain-level checks throw DomainValidationException, which the callers' catch blocks map
        // to VALIDATION_ERROR.
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// A null chunk size gives the default policy. A value from 100 to 200 gives SplitPolicy(25,
    /// value), for example 150 gives (25, 150); any other value gives the one-argument form, for
    /// example 50 gives SplitPolicy(50). Validate then throws DomainValidationException for values
    /// the policy rejects.
    /// </summary>
    private static SplitPolicy BuildSplitPolicy(int? chunkSize)
    {
        if (chunkSize is null)
        {
            return new SplitPolicy();
        }

        var value = chunkSize.Value;
        var policy = value is >= 100 and <= 200
            ? new SplitPolicy(25, value)
            : new SplitPolicy(value);
        policy.Validate();
        return policy;
    }

    /// <summary>
    /// Matches the message exactly against the localized not-found texts, so both sides must use
    /// the same culture. Every other message becomes VALIDATION_ERROR.
    /// </summary>
    private static McpOperationException MapDomainException(DomainValidationException ex)
    {
        if (string.Equals(ex.Message, SR.Get("Infra.Common.BatchNotFound"), StringComparison.Ordinal) ||
            string.Equals(ex.Message, SR.Get("Infra.Common.ChildJobNotFound"), StringComparison.Ordinal) ||
            string.Equals(ex.Message, SR.Get("Infra.Common.AttemptNotFound"), StringComparison.Ordinal))
        {
            return new McpOperationException("NOT_FOUND", ex.Message, ex);
        }

        return new McpOperationException("VALIDATION_ERROR", ex.Message, ex);
    }

    /// <summary>
    /// Substring markers in the message decide whether a failure is treated as a license problem.
    /// </summary>
    private static bool IsLicenseFailureMessage(string message) =>
        message.Contains("BETA_", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("EXPIRED", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("RENEWAL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// EXPIRED or RENEWAL gives LEASE_EXPIRED; anything else, for example a BETA_ message, gives
    /// LICENSE_REQUIRED. The original exception is kept as the inner exception.
    /// </summary>
    private static McpOperationException MapLicenseException(DomainValidationException ex)
    {
        var errorCode = ex.Message.Contains("EXPIRED", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("RENEWAL", StringComparison.OrdinalIgnoreCase)
            ? "LEASE_EXPIRED"
            : "LICENSE_REQUIRED";
        return new McpOperationException(errorCode, ex.Message, ex);
    }

    /// <summary>
    /// Any outcome other than DeclinedByUser or TimedOut, including values added later, becomes
    /// UI_UNAVAILABLE.
    /// </summary>
    private static McpOperationException CreateApprovalRejectedException(McpApprovalOutcome outcome)
    {
        return outcome switch
        {
            McpApprovalOutcome.DeclinedByUser => new McpOperationException("USER_DECLINED", SR.Get("Mcp.Error.UserDeclined")),
            McpApprovalOutcome.TimedOut => new McpOperationException("APPROVAL_TIMED_OUT", SR.Get("Mcp.Error.ApprovalTimedOut")),
            _ => new McpOperationException("UI_UNAVAILABLE", SR.Get("Mcp.Error.UiUnavailable"))
        };
    }

    /// <summary>
    /// Blank or null names become "unknown-client", and other names are trimmed, so audit text
    /// always names a client.
    /// </summary>
    private static string NormalizeClientName(string? clientName) =>
        string.IsNullOrWhiteSpace(clientName) ? "unknown-client" : clientName.Trim();

    /// <summary>
    /// Wraps the optional recorder, so a missing recorder or one that throws never changes the
    /// result of the calling operation.
    /// </summary>
    private void RecordActivity(string clientName, string toolName, bool succeeded, string summary)
    {
        try
        {
            _activityRecorder?.Record(clientName, toolName, succeeded, summary);
        }
        catch
        {
            // Activity recording must never disrupt the operation being recorded.
        }
    }
}
