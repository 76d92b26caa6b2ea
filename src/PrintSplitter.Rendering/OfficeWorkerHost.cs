/*
 * Runs one worker pass over a single spreadsheet snapshot. It checks the runtime ticket and the
 * request, confirms that discovery still reports the exact requested Excel engine, creates Excel
 * through a brokered COM call and ties its window to a confirmed process identity. With Excel
 * hidden and idle, it opens the snapshot read-only and lists every worksheet with a hidden flag.
 * It then either returns that list or renders each selected sheet to a one-page PDF part. Results
 * reach result.json in the request's directory through a temporary file and a move, while one
 * evidence object collects records from every step. The finally block closes the workbook,
 * releases COM references and quits Excel only when the process identity is reconfirmed.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

/// <summary>
/// A disposable, non-interactive one-document-per-process customer of Microsoft Office.
/// Administrator and App Container admission are owned by the manager process, not by this host.
/// </summary>
public static class OfficeWorkerHost
{
    /// <summary>
    /// Returns 0 on both the discovery path and the export path; every failure leaves as a rethrown
    /// exception after the catch block has written diagnostics, and the finally block runs cleanup
    /// in both cases.
    /// </summary>
    public static async Task<int> RunAsync(string requestPath)
    {
        var evidence = new OfficeWorkerEvidence();
        OfficeWorkerRuntimeAdmission? runtime = null;
        // COM references are declared outside the try so the finally block can close and release
        // whatever was acquired before a failure.
        object? documentObject = null, calculationGuard = null, collectionObject = null, appObject = null, ownershipProbe = null;
        // Stays 0 until Excel's window has been mapped to a process; the finally block requires it
        // to be positive before it will quit Excel.
        int activatedProcessId = 0;
        // Set only once Excel is idle and hidden, so the finally block tries to close a workbook
        // only when this run may have opened one.
        bool activationAttempted = false;
        OfficeWorkerRequest? request = null;
        try
        {
            runtime = OfficeWorkerRuntimeAdmission.Verify(requestPath, evidence);
            // The request's own directory is the root for every file this run writes: probe,
            // parts, result and diagnostics.
            var root = Path.GetDirectoryName(Path.GetFullPath(requestPath))!;
            request = JsonSerializer.Deserialize<OfficeWorkerRequest>(await File.ReadAllTextAsync(requestPath));
            request?.Validate();
            // The request must name exactly this directory, compared case-insensitively, as its
            // contained root.
            if (!request!.ContainedRoot.Equals(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("OFFICE_CONTAINED_ROOT_MISMATCH");
            // The ticket is bound both to the request file's digest and to the plan digest, so a
            // ticket issued for any other request or plan is rejected.
            if (runtime.Ticket.RequestSha256 != OfficeWorkerRequest.IdentityDigest(requestPath) || runtime.Ticket.PlanSha256 != request.PlanSha256)
                throw new InvalidOperationException("OFFICE_RUNTIME_TICKET_SCOPE_MISMATCH");
            evidence.RecordIdentityVerified();
            evidence.Record("WORKER_ADMITTED", "VERIFIED");
            // Proves, rather than merely reports, that OPC ZIP_FILE_MAP can be constructed inside the app container.
            evidence.Record("OFFICE_OWNERSHIP_PROBE", new OfficeOpenXmlReader().SupportedNames is ["zip-file-map", "zip-physical-map"] ? "OPEN_ZIP_FILE_MAP" : "FAILED");
            // ZipArchiveMode.Create opens the file as new, so a probe file left in root by an
            // earlier run makes this step throw.
            WriteOwnershipProbe((string)(ownershipProbe = Path.Combine(root, "office-ownership-probe.zip")));
            Release(ownershipProbe);
            ownershipProbe = null;
            // A candidate engine passes the callback only if ownership lookup for the snapshot
            // path yields an engine for it.
            OfficeAuthorizer.Authorize(request.LocalPath, request.Engine, request.AllowedRoots,
                candidate => OfficeWorkerOwnership.TryGetAuthorizedEngine(candidate, request.SnapshotPath) is not null);
            evidence.RecordAuthorizationSucceeded();
            // Discovery must return an engine that matches family, kind, ProgId, case-insensitive
            // executable path and version, and that has no conversion block reason.
            if (!OfficeEngineDiscovery.Discover().Any(e => e.Family == request.Engine.Family && e.Kind == request.Engine.Kind
                && e.ProgId == request.Engine.ProgId && e.ExecutablePath.Equals(request.Engine.ExecutablePath, StringComparison.OrdinalIgnoreCase)
                && e.Version == request.Engine.Version && e.ConversionBlockReason is null))
                throw new InvalidOperationException("OFFICE_AUTHORITATIVE_DISCOVERY_MISMATCH");
            // Create the brokered private COM object only after current-session discovery and authorization privately reverify the exact worker-held engine.
            var appType = Type.GetTypeFromProgID("Excel.Application") ?? throw new InvalidOperationException("Excel COM type is not registered.");
            // Assigned before any further check so the finally block can still quit or release
            // Excel if a later check throws.
            appObject = BrokeredOfficeComCreation.Create(appType);
            int hwnd = (int)((dynamic)appObject).Hwnd;
            // The assignment inside the condition stores the process id before it is checked, so
            // the finally block sees it even when the ownership checks that follow fail.
            if (GetWindowThreadProcessId(hwnd, out uint initialProcessId) == 0 || initialProcessId == 0
                || (activatedProcessId = (int)initialProcessId) <= 0)
                throw new InvalidOperationException("OFFICE_CUSTOMER_PROCESS_UNCONFIRMED");
            var ownedProcess = OfficeWorkerOwnership.Establish(activatedProcessId);
            var currentProcess = System.Diagnostics.Process.GetProcessById(activatedProcessId);
            // Start time plus executable path must both match what Establish recorded, so a
            // different process that later takes the same id is not accepted.
            bool sameOwner = currentProcess is not null && !currentProcess.HasExited
                && currentProcess.StartTime.ToUniversalTime().Ticks == ownedProcess.StartTimeUtcTicks
                && string.Equals(currentProcess.MainModule?.FileName, ownedProcess.ExecutablePath, StringComparison.OrdinalIgnoreCase);
            if (!sameOwner) throw new InvalidOperationException("OFFICE_CUSTOMER_PROCESS_UNCONFIRMED");
            evidence.Record("CUSTOMER_PROCESS_STARTED", "CONFIRMED", activatedProcessId, nativeProcess: ownedProcess);
            // Readiness probe for WaitUntilReady; a false result ends the run with
            // OFFICE_CUSTOMER_NOT_IDLE, which the catch block answers with quarantine.
            Func<bool> userControl = () => Convert.ToBoolean(((dynamic)appObject).UserControl);
            if (!OfficeWorkerOwnership.WaitUntilReady(userControl)) throw new InvalidOperationException("OFFICE_CUSTOMER_NOT_IDLE");
            _ = ShowWindow(hwnd, 0);
            evidence.RecordIdleReady();
            // Opening, rendering and the finally block's quit decision all depend on the native
            // process evidence.
            if (evidence.Native is null) throw new InvalidProgramException("OFFICE_NATIVE_EVIDENCE_ESSENTIAL");
            var native = evidence.Native;
            activationAttempted = true;
            collectionObject = ComRetry.Invoke(() => (object)((dynamic)appObject).Workbooks);
            // In Workbooks.Open the arguments are UpdateLinks 0 and ReadOnly true, so linked
            // sources are not refreshed and the snapshot is not written to.
            documentObject = ComRetry.Invoke(() => (object)((dynamic)collectionObject).Open(request.SnapshotPath, 0, true));
            RecordOpened(evidence, documentObject, request);
            // The Workbooks collection must hold this document and no other, compared by COM
            // identity rather than by name.
            if (!ComRetry.Invoke(() => ExclusivelyContains(collectionObject, [documentObject])))
                throw new InvalidOperationException("OFFICE_CUSTOMER_HANDLE_MISMATCH");
            evidence.Record("WORKBOOK_OPENED", "VERIFIED_CUSTOMER_DOCUMENT");
            var worksheetsObject = ComRetry.Invoke(() => (object)((dynamic)documentObject).Worksheets);
            var worksheets = new List<OfficeWorksheet>();
            dynamic ws = worksheetsObject;
            int count = (int)ws.Count;
            // Excel collections are 1-based, so the loop runs from 1 through Count inclusive.
            for (int index = 1; index <= count; index++)
            {
                object worksheet = ComRetry.Invoke(() => (object)((dynamic)worksheetsObject)[index]);
                // Only -1 counts as visible; any other Visible value marks the sheet as hidden.
                bool hidden = ComRetry.Invoke(() => (int)((dynamic)worksheet).Visible != -1);
                worksheets.Add(new OfficeWorksheet(ComRetry.Invoke(() => (string)((dynamic)worksheet).Name), hidden));
                // Each sheet is released as soon as its name and flag are read, so references do
                // not pile up across the loop.
                Release(worksheet);
            }
            // Selection deliberately happens in the manager's durable callback, never here.
            if (request.Operation == OfficeWorkerOperation.DiscoverWorksheets)
            {
                Release(worksheetsObject);
                evidence.Record("WORKSHEETS_ENUMERATED", "SUCCESS");
                // The discovery result carries the full worksheet list and the evidence but no PDF
                // parts.
                await WriteResult(root, new OfficeWorkerResult(request.Engine, EvidenceStatus.Unavailable, [], [], worksheets, true, true, false, FreshEvidence: evidence));
                return 0;
            }
            if (worksheets.Count == 0)
            {
                Release(worksheetsObject);
                // A workbook with no worksheets yields an Empty result with no parts and no
                // evidence attached.
                await WriteResult(root, new OfficeWorkerResult(request.Engine, EvidenceStatus.Empty, [], [], [], true, true, false));
                return 0;
            }
            // With AllVisibleWorksheets set, every visible sheet is taken; otherwise names are
            // matched against SelectedWorksheets. Example: sheet A is visible and sheet B is
            // hidden, so the all-visible option gives [A], while a selection of ["B"] gives [B].
            var selected = worksheets.Where(s => request.Options.AllVisibleWorksheets ? !s.Hidden : request.Options.SelectedWorksheets.Contains(s.Name)).ToArray();
            // Used range and geometry are read once from the Worksheets collection and shared by
            // every selected sheet.
            OfficeUsedRange range = OfficePageSetup.ReadUsedRange(ws);
            OfficeExportGeometry geometry = OfficePageSetup.ReadExportGeometry(ws);
            if (selected.Length == 0 || range.RowCount <= 0 || range.ColumnCount <= 0 || geometry.OutputWidth <= 0 || geometry.OutputHeight <= 0)
                throw new InvalidDataException("OFFICE_EXPORT_CONTRACT_MISSING");
            const int chunk = 16;
            // More than 16 selected sheets rejects the whole export before anything is rendered.
            if (selected.Length > chunk) throw new InvalidDataException("OFFICE_SELECTED_SHEET_COUNT_EXCEEDS_RENDERER_CHUNK");
            var parts = new List<PagePdf>();
            OfficeDocumentNormalizer.EnsureAreaWithinMemoryBudget(range.RowCount, range.ColumnCount);
            // Rendering starts at page 2 when the sheet reports more than one vertical page break,
            // otherwise at page 1. Example: 3 breaks give 2, and 0 or 1 gives 1.
            int start = ComRetry.Invoke(() => (int)ws.VPageBreaks.Count) is > 1 ? 2 : 1;
            foreach (string sheetName in selected.Select(s => s.Name).ToArray())
            {
                PagePdf? sheetPart = null;
                try
                {
                    // The output index is parts.Count + 1, so the first sheet renders to
                    // part-0001.pdf; OutputPath refuses a name that already exists.
                    sheetPart = OfficeSheetRenderer.RenderSheet(native, request, ws, evidence, sheetName, start, OutputPath(root, parts.Count + 1),
                        new OfficeUsedRange(range.Sheet, range.Rows, range.Columns, range.StartColumn, range.EndColumn));
                    if (sheetPart.Count != 1) throw new InvalidDataException("OFFICE_SHEET_PDF_NOT_ONE_PAGE");
                    // The ordinal is 2 + parts.Count, so the first accepted part gets 2; when
                    // geometry has no digest, the source hash is used in its place.
                    parts.Add(new PagePdf(sheetName, 2 + parts.Count, sheetPart.Path, 1, start, geometry.OutputWidth, geometry.OutputHeight,
                        geometry.GeometryDigest ?? geometry.SourceSha256, PrimarySha256: geometry.SourceSha256));
                    // After the Add, parts.Count is 1-based, so the first sheet is recorded as
                    // OFFICE_SHEET_0001.
                    evidence.Record($"OFFICE_SHEET_{parts.Count:D4}", "IMPORTED_ONE_PAGE");
                } catch (OfficeAreaTooLargeException ex)
                {
                    // An Unavailable result carrying the '/'-prefixed error message is written
                    // before rethrowing, so the manager still finds a result file.
                    await WriteResult(root, new OfficeWorkerResult(request.Engine, EvidenceStatus.Unavailable, ['/' + ex.Message], [],
                        worksheets, true, true, false, FreshEvidence: evidence));
                    throw;
                } catch (Exception ex)
                {
                    await WriteResult(root, new OfficeWorkerResult(request.Engine, EvidenceStatus.Unavailable, ['/' + ex.Message], [],
                        worksheets, true, true, false, FreshEvidence: evidence));
                    throw;
                } finally
                {
                    // Deletes a rendered file that was never accepted into parts, for example a
                    // multi-page PDF rejected by the one-page check.
                    if (sheetPart is not null && !parts.Any(part => part.Path == sheetPart.Path)) File.Delete(sheetPart.Path);
                }
            }
            Release(worksheetsObject);
            await WriteResult(root, new OfficeWorkerResult(request.Engine, EvidenceStatus.Available, [], parts, worksheets, true, true, false, FreshEvidence: evidence));
            // Runs after result.json exists; a failure here still reaches the catch block and is
            // rethrown.
            runtime.Reverify();
            return 0;
        } catch (Exception ex)
        {
            // Gets a root only when the request was parsed; the helper writes nothing unless the
            // error is recognised as a signature failure.
            WriteRejectedSignatureDiagnostic(request is null ? null : Path.GetDirectoryName(Path.GetFullPath(requestPath)), runtime, "worker-run", ex);
            // A request may already exist even when Office displayed no UI.
            if (string.Equals(ex.Message, "OFFICE_CUSTOMER_NOT_IDLE", StringComparison.Ordinal) && request is not null)
            {
                string root = Path.GetDirectoryName(Path.GetFullPath(requestPath))!;
                // Builds the residue from whatever is known so far; the ticket and native evidence
                // may be null if the run failed early.
                if (OfficeDesktopQuiescence.QuarantineCustomerProcess(new OfficeEvidenceResidue
                {
                    ManagerCookieSha256 = runtime?.Ticket.ManagerCookieSha256,
                    StartedThisRun = evidence.Native is not null,
                    Native = evidence.Native,
                    Ticket = runtime?.Ticket,
                    ConfirmedExited = false,
                    QuarantineRoot = root,
                }) is { } quarantine)
                {
                    // The diagnostic copy is written under the quarantine partition lock, with
                    // quarantine.Reverify passed alongside it.
                    quarantine.WithPartitionLock(() => evidence.WriteDiagnosticCopy(quarantine.Root), quarantine.Reverify);
                }
                evidence.Record("WORKER_RESULT_WITHHELD", "NOT_IDLE_QUARANTINED");
            }
            // Rethrown with its original stack after diagnostics, so the caller sees the real
            // failure.
            throw;
        } finally
        {
            // Close errors are swallowed so the remaining references are still released.
            if (activationAttempted && documentObject is not null) { try { ComRetry.Invoke(() => CloseProbe(documentObject, OfficeDocumentKind.WordDocument)); } catch { } }
            if (calculationGuard is not null)
            {
                try { Marshal.ReleaseComObject(calculationGuard); } catch { }
            }
            // The collection is released before the application object it came from.
            if (collectionObject is not null) { try { Marshal.ReleaseComObject(collectionObject); } catch { } }
            if (appObject is not null)
            {
                int releaseProcessId = evidence.Native?.ProcessId ?? 0;
                // Excel is quit only if confirmation reports complete verification with exactly
                // one verified identifier.
                bool safeQuit = activatedProcessId > 0 && evidence.Native is not null && OfficeWorkerOwnership.Confirm(evidence.Native) is
                    { IdentifierVerificationComplete: true, VerifiedIdentifierCount: 1 };
                // Possible reasons: the cleanup policy's own reason when quitting is allowed and
                // activation happened, ACTIVATION_NOT_ATTEMPTED when quitting is allowed without
                // activation, and IDENTITY_UNCONFIRMED otherwise.
                string? reason = safeQuit ? activationAttempted
                    ? OfficeDesktopQuiescence.CleanupReason(new { Native = activationAttempted
                        ? OfficeWorkerOwnership.Confirm(evidence.Native!)?.CurrentSessionIdentifiers ?? [] : [] } as dynamic, evidence.Native!)
                    : "ACTIVATION_NOT_ATTEMPTED" : "IDENTITY_UNCONFIRMED";
                // Checked before Quit, while the COM object can still report its open documents.
                bool sessionEmpty = reason is not null && OfficeDesktopQuiescence.EmptyOfDocuments((dynamic)appObject);
                if (safeQuit) { ComRetry.Invoke(() => { ((dynamic)appObject).Quit(); }); }
                // Falls back to asking the COM object for its process id when no native evidence
                // was recorded.
                releaseProcessId = releaseProcessId != 0 ? releaseProcessId : (int)(OfficeWorkerOwnership.TryGetProcessId(appObject) ?? 0);
                // Exit counts as proven only when quitting was allowed, the session was empty and
                // the process was seen to end.
                bool exited = safeQuit && sessionEmpty && OfficeWorkerOwnership.WaitForProcessExit(releaseProcessId);
                evidence.Record("OFFICE_SESSION_QUIT", exited ? $"VERIFIED_NO_DOCUMENTS_AFTER_{reason}" : "NOT_PROVEN");
                Marshal.FinalReleaseComObject(appObject);
            }
            (evidence.Native as IDisposable)?.Dispose();
        }
    }
}
