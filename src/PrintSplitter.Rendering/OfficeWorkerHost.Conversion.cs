/*
 * Converts one snapshot file to PDF by driving a newly started Office process over COM, inside a
 * working directory named after the request id. RunAsync reads and checks request.json, re-checks
 * the snapshot hash, package scope and installed engine, then activates Office and proves through
 * a window handle that the hosting process is new and runs the catalogued executable. Only after
 * that proof does it set macro, field, event and calculation controls, open the snapshot read-only
 * and export either whole documents or Excel sheets one by one. The PDFs are page-mapped and
 * hashed into result.json, while the shared locals (stage, COM handles, ownershipVerified,
 * activationAttempted) steer the finally block's cleanup, release, exit confirmation and retention
 * flags.
 */
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

public static partial class OfficeWorkerHost
{
    /// <summary>
    /// Maps the Word, Excel or PowerPoint window handle to the process that owns it; a zero id is
    /// treated below as a process not exclusively owned.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    /// <summary>
    /// Command 0 is the Win32 hide command, used once Excel is idle so that no window stays
    /// visible.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);

    /// <summary>Runs one isolated worker request and writes its result next to the request file.</summary>
    public static async Task<int> RunAsync(string requestPath)
    {
        // stage names the step in progress; the catch block folds it into the diagnostic when the
        // exception message is not a known one, so it is set before each step that can fail.
        string? directory = null; OfficeWorkerEvidence? evidence = null; string stage = "REQUEST"; OfficeWorkerRuntimeAdmission? runtime = null;
        // COM handles live at method scope rather than in inner blocks so the finally block can
        // close and release whichever of them were obtained, whatever step failed.
        object? appObject = null, documentObject = null, collectionObject = null, calculationGuard = null, ownershipProbe = null;
        // ownershipVerified gates every cleanup action that closes documents or calls Quit, and
        // activationAttempted decides whether retention flags are written when exit is not
        // confirmed; previousAutomationSecurity lets the macro setting be restored when ownership
        // was never proven.
        int? previousAutomationSecurity = null; bool ownershipVerified = false; bool activationAttempted = false;
        OfficeWorkerRequest? request = null;
        try
        {
            requestPath = Path.GetFullPath(requestPath);
            directory = Path.GetDirectoryName(requestPath);
            // Only a file named exactly request.json of at most 65,536 bytes is accepted; a
            // 65,537-byte file is rejected before any of it is read.
            if (Path.GetFileName(requestPath) != "request.json" || new FileInfo(requestPath).Length > 65_536)
                throw new InvalidDataException("INVALID_WORKER_REQUEST");
            // The same bytes are parsed, handed to evidence and hashed for the stop token and
            // runtime admission, so the request that is evaluated is the one the hash describes.
            byte[] requestBytes = OfficeNativeActivityLease.ReadStable(requestPath, CancellationToken.None);
            request = OfficeNativeActivityLease.ReadStrict<OfficeWorkerRequest>(requestBytes);
            // The enclosing directory must be named with the request id in the 32-digit "N" form,
            // which ties the request to its own working directory.
            if (Path.GetFileName(directory) != request.RequestId.ToString("N"))
                throw new InvalidDataException("INVALID_WORKER_DIRECTORY");
            if (File.Exists(Path.Combine(directory, "result.json"))) return 2; // Terminal replay.
            evidence = new(requestPath, request, requestBytes);
            // The stop token is bound to the request hash and the current worker; ThrowIfRequested
            // is called around each long Office call so a stop takes effect between steps.
            OfficeWorkerStopRequest stopToken = new(directory, request, OfficeWorkerRuntimeAdmission.Hash(requestBytes), OfficeWorkerEvidence.CurrentWorker());
            stopToken.ThrowIfRequested();

            stage = "RUNTIME_STARTUP";
            // Runtime admission is optional: when FromEnvironment returns null, every runtime
            // checkpoint below is skipped.
            runtime = OfficeWorkerRuntimeAdmission.FromEnvironment(directory, OfficeWorkerRuntimeAdmission.Hash(requestBytes));
            if (runtime is not null)
            {
                await runtime.CheckpointAsync("STARTUP");
                // A probe-only ticket ends the run right after the startup checkpoint with a
                // failed OFFICE_RUNTIME_PROBE_ONLY result, before Office is ever activated.
                if (runtime.Ticket.ProbeOnly)
                {
                    await WriteResult(directory, new OfficeWorkerResult(false, "OFFICE_RUNTIME_PROBE_ONLY", null));
                    return 2;
                }
            }
            // With an expected installation, the engine check runs here before any file work, and
            // the full Verify runs again after the catalog check below.
            if (request.ExpectedInstallation is not null)
            {
                stage = "INSTALLATION_PRECHECK";
                OfficeInstallationIdentity.RequireEngine(OfficeInstallationIdentity.ReadExpected(request.ExpectedInstallation), request.Engine);
            }
            // The snapshot must lie inside the request directory and still match the recorded
            // hash; the same hash is checked again after export to detect any write made while
            // Office had the file open.
            OfficeDocumentNormalizer.EnsureInside(directory, request.SnapshotPath);
            if (await OfficeDocumentNormalizer.HashAsync(request.SnapshotPath) != request.SnapshotSha256) throw new InvalidDataException("SOURCE_SNAPSHOT_CHANGED");
            // Package inspection both checks the requested scope and supplies the worksheet list
            // (names, sheet ids, hidden flags) that the Excel branch later compares with what
            // Office reports.
            var snapshotInspection = OfficePackageInspector.Inspect(request.SnapshotPath);
            OfficeDocumentNormalizer.ValidateScope(snapshotInspection, request.Options);
            if (snapshotInspection.Kind != request.Engine.Kind) throw new InvalidDataException("ENGINE_DOCUMENT_MISMATCH");
            // The engine must still be listed as Available with identical kind, architecture,
            // ProgId and executable path; any difference stops the run with ENGINE_CHANGED.
            var current = (await new OfficeEngineCatalog().GetInstalledAsync()).Any(e => e.Family == request.Engine.Family && e.ConversionBlockReason is null && e.Kind == request.Engine.Kind && e.Architecture == request.Engine.Architecture && e.ProgId == request.Engine.ProgId && e.ExecutablePath == request.Engine.ExecutablePath);
            if (!current) throw new InvalidDataException("ENGINE_CHANGED");
            if (request.ExpectedInstallation is not null)
            {
                stage = "INSTALLATION_PRECHECK";
                OfficeInstallationIdentity.Default.Verify(request.ExpectedInstallation, request.Engine, CancellationToken.None);
            }
            // Process ids are captured before activation so the process later found through the
            // window handle can be shown not to have existed already.
            var preexisting = Process.GetProcesses().Select(p => p.Id).ToHashSet();
            // launchAttempt is taken before the ProgID lookup and activation and fixes the
            // earliest process start time accepted below; the ProgID lookup throws when the ProgID
            // is not registered.
            DateTime launchAttempt = DateTime.UtcNow; Type type = Type.GetTypeFromProgID(request.Engine.ProgId, true)!;
            if (runtime is not null) { stage = "RUNTIME_PRE_ACTIVATION"; await runtime.CheckpointAsync("PRE_ACTIVATION"); }
            stage = "ACTIVATE";
            stopToken.ThrowIfRequested();
            // Call intent is recorded before each Office call, so a call that never returns still
            // leaves a record that it was started.
            evidence.Record("ACTIVATE_CALL", "CALL_INTENT");
            // activationAttempted is set inside the factory, so it becomes true only if the policy
            // actually invokes CreateInstance.
            using (Process currentProcess = Process.GetCurrentProcess())
                appObject = OfficeActivationPolicy.Activate(Environment.UserInteractive, currentProcess.SessionId, () => { activationAttempted = true; return Activator.CreateInstance(type)!; });
            dynamic app = appObject;
            stage = "OWNERSHIP_HANDLE";
            IntPtr hwnd;
            // Each kind needs a window handle to find its hosting process: Word reads it from a
            // hidden probe document's window, Excel from the application, and PowerPoint from the
            // application for the MicrosoftOffice family or from a probe presentation's window
            // otherwise.
            if (request.Engine.Kind == OfficeDocumentKind.Docx)
            {
                // A Word instance that is user controlled or already holds documents is refused
                // before any setting is changed.
                if (Convert.ToBoolean(app.UserControl) || Convert.ToInt32(app.Documents.Count) != 0) throw new InvalidOperationException("OFFICE_PROCESS_NOT_EXCLUSIVELY_OWNED");
                // The prior macro setting is saved before it is overwritten so the finally block
                // can restore it, and the new value is read back so a setting that did not take
                // effect stops the run.
                previousAutomationSecurity = Convert.ToInt32(app.AutomationSecurity);
                app.AutomationSecurity = 3;
                if (Convert.ToInt32(app.AutomationSecurity) != 3) throw new InvalidOperationException("OFFICE_MACRO_CONTROL_UNAVAILABLE");
                // The probe document is written into the request directory and opened read-only
                // and invisible; it serves to obtain a window handle and later to show that it is
                // the instance's only document.
                string probePath = Path.Combine(directory, "ownership-probe.docx");
                WriteOwnershipProbe(probePath);
                stage = "WORD_PROBE_OPEN";
                ownershipProbe = app.Documents.Open(FileName: probePath, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false);
                // The context file is opened with CreateNew, so a second write for the same
                // request fails instead of overwriting it, and it is written before the null check
                // so it records a null probe too.
                using (Process self = Process.GetCurrentProcess())
                using (var context = new FileStream(Path.Combine(directory, "ownership-probe-context.json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    JsonSerializer.Serialize(context, new
                    {
                        Environment.UserInteractive,
                        self.SessionId,
                        ApartmentState = Thread.CurrentThread.GetApartmentState().ToString(),
                        ProbeReturned = ownershipProbe is not null,
                        ProbeIsComObject = ownershipProbe is not null && Marshal.IsComObject(ownershipProbe)
                    });
                if (ownershipProbe is null) throw new InvalidOperationException("OFFICE_WORD_PROBE_OPEN_RETURNED_NULL");
                stage = "WORD_PROBE_WINDOWS";
                object probeWindows = ((dynamic)ownershipProbe).Windows;
                object? probeWindow = null;
                try
                {
                    stage = "WORD_PROBE_WINDOW_ITEM";
                    // The MicrosoftOffice family reads the first window through an indexed property,
                    // other families through a method call; both ask for index 1.
                    probeWindow = request.Engine.Family == OfficeEngineFamily.MicrosoftOffice ? ((dynamic)probeWindows).Item[1] : ((dynamic)probeWindows).Item(1);
                    stage = "WORD_PROBE_HWND";
                    hwnd = new IntPtr(Convert.ToInt64(((dynamic)probeWindow).Hwnd));
                }
                finally { Release(probeWindow); Release(probeWindows); }
            }
            else if (request.Engine.Kind == OfficeDocumentKind.Pptx)
            {
                stage = "PPT_INITIAL_OWNERSHIP";
                // PowerPoint must start with no presentations and not visible; Visible is compared
                // as an integer, so any nonzero value is refused.
                if (Convert.ToInt32(app.Presentations.Count) != 0 || Convert.ToInt32(app.Visible) != 0) throw new InvalidOperationException("OFFICE_PROCESS_NOT_EXCLUSIVELY_OWNED");
                stage = "PPT_MACRO_CONTROL";
                previousAutomationSecurity = Convert.ToInt32(app.AutomationSecurity);
                app.AutomationSecurity = 3;
                if (Convert.ToInt32(app.AutomationSecurity) != 3) throw new InvalidOperationException("OFFICE_MACRO_CONTROL_UNAVAILABLE");
                if (request.Engine.Family == OfficeEngineFamily.MicrosoftOffice)
                {
                    stage = "PPT_APPLICATION_HWND";
                    // The MicrosoftOffice family takes the handle from the application through
                    // PowerPointNativeBinding without a probe; a zero handle is treated as not
                    // exclusively owned.
                    hwnd = new IntPtr(PowerPointNativeBinding.GetWindowHandle(appObject));
                    if (hwnd == IntPtr.Zero) throw new InvalidOperationException("OFFICE_PROCESS_NOT_EXCLUSIVELY_OWNED");
                }
                else
                {
                    stage = "PPT_PROBE_ADD";
                    // Other families add a probe presentation and read its window handle; the
                    // probe stays open until it is shown to be the only presentation.
                    ownershipProbe = app.Presentations.Add(-1);
                    stage = "PPT_PROBE_WINDOWS";
                    object probeWindows = ((dynamic)ownershipProbe).Windows;
                    object? probeWindow = null;
                    try { stage = "PPT_PROBE_WINDOW_ITEM"; probeWindow = ((dynamic)probeWindows).Item(1); stage = "PPT_PROBE_HWND"; hwnd = new IntPtr(Convert.ToInt64(((dynamic)probeWindow).HWND)); }
                    finally { Release(probeWindow); Release(probeWindows); }
                }
            }
            else hwnd = new IntPtr(Convert.ToInt64(app.Hwnd));
            // The window's owning process id must be nonzero and absent from the pre-activation
            // snapshot; otherwise the handle belongs to a process that already existed and the
            // instance is refused.
            GetWindowThreadProcessId(hwnd, out uint windowProcessId);
            if (windowProcessId == 0 || preexisting.Contains((int)windowProcessId)) throw new InvalidOperationException("OFFICE_PROCESS_NOT_EXCLUSIVELY_OWNED");
            using (Process process = Process.GetProcessById((int)windowProcessId))
            {
                // The process must run the catalogued executable (compared case-insensitively) and
                // must not have started more than two seconds before launchAttempt; with
                // launchAttempt at 10:00:05, a start at 10:00:03 passes and one at 10:00:02 fails.
                if (process.StartTime.ToUniversalTime() < launchAttempt.AddSeconds(-2) || !string.Equals(process.MainModule?.FileName, request.Engine.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("OFFICE_PROCESS_IDENTITY_MISMATCH");
                // Process id, start time in ticks and executable path are stored as
                // evidence.Native, which the finally block later hands to exit confirmation.
                evidence.Native = new OwnedOfficeProcess((int)windowProcessId, process.StartTime.ToUniversalTime().Ticks, request.Engine.ExecutablePath);
                // From here on the finally block may close documents and quit Office; before this
                // point it only releases references.
                ownershipVerified = true;
                OfficeWorkerEvidence.WriteNew(directory, "owned-office.json", JsonSerializer.SerializeToUtf8Bytes(evidence.Native));
                evidence.Record("OWNERSHIP_VERIFIED", "INITIAL_NATIVE_IDENTITY_ONLY");
                if (request.ExpectedInstallation is not null)
                {
                    stage = "INSTALLATION_OWNED_IMAGE";
                    // The owned-image check receives the live Process, so it runs before that
                    // object is disposed at the end of this block.
                    OfficeInstallationIdentity.VerifyOwned(request.ExpectedInstallation, request.Engine, process);
                }
            }
            ShowWindow(hwnd, 0);

            // collectionObject is set here so the probe check and cleanup can count the kind's
            // open documents; each case below reads the collection again before opening the
            // snapshot.
            collectionObject = request.Engine.Kind switch
            {
                OfficeDocumentKind.Docx => (object)app.Documents,
                OfficeDocumentKind.Xlsx => (object)app.Workbooks,
                OfficeDocumentKind.Pptx => (object)app.Presentations,
                _ => throw new InvalidDataException("UNSUPPORTED_OFFICE_KIND")
            };
            // A remaining probe must be the collection's sole member, and Word must not be user
            // controlled, before it is closed and released; nulling it keeps the finally block
            // from closing or releasing it again.
            if (ownershipProbe is not null)
            {
                if (request.Engine.Kind == OfficeDocumentKind.Docx && Convert.ToBoolean(app.UserControl)) throw new InvalidOperationException("OFFICE_INSTANCE_CONTAINS_OTHER_DOCUMENTS");
                if (!ExclusivelyContains(collectionObject, [ownershipProbe])) throw new InvalidOperationException("OFFICE_INSTANCE_CONTAINS_OTHER_DOCUMENTS");
                CloseProbe(ownershipProbe, request.Engine.Kind);
                Release(ownershipProbe);
                ownershipProbe = null;
            }
            // Macro control is set and read back once more after the probe is gone and before the
            // snapshot opens.
            stage = "SECURITY_CONTROLS";
            app.AutomationSecurity = 3;
            if (Convert.ToInt32(app.AutomationSecurity) != 3) throw new InvalidOperationException("OFFICE_MACRO_CONTROL_UNAVAILABLE");

            // selectedExports lists each PDF written, with its source name and an optional
            // print-area label; workbookPdf and singleWorkbook choose how Excel parts are combined
            // after output validation.
            var selectedExports = new List<(string SourceName, string PdfPath, string? PrintArea)>(); string? workbookPdf = null; bool singleWorkbook = false;
            switch (request.Engine.Kind)
            {
                case OfficeDocumentKind.Docx:
                {
                    // Field and link updates at print are switched off and read back; if either
                    // still reads true the run stops.
                    stage = "WORD_OPTIONS";
                    app.Visible = false; app.DisplayAlerts = 0;
                    app.Options.UpdateFieldsAtPrint = false; app.Options.UpdateLinksAtPrint = false; app.Options.SaveNormalPrompt = false;
                    if (Convert.ToBoolean(app.Options.UpdateFieldsAtPrint) || Convert.ToBoolean(app.Options.UpdateLinksAtPrint)) throw new InvalidOperationException("OFFICE_FIELD_CONTROL_UNAVAILABLE");
                    collectionObject = app.Documents;
                    dynamic docs = collectionObject;
                    // The document count is checked again right before the snapshot opens, so a
                    // document that appeared after the probe closed stops the run.
                    if (Convert.ToInt32(docs.Count) != 0) throw new InvalidOperationException("OFFICE_INSTANCE_CONTAINS_OTHER_DOCUMENTS");
                    stage = "WORD_OPEN";
                    stopToken.ThrowIfRequested();
                    evidence.Record("CUSTOMER_OPEN_CALL", "CALL_INTENT");
                    documentObject = docs.Open(FileName: request.SnapshotPath, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false);
                    RecordOpened(evidence, documentObject, request);
                    stopToken.ThrowIfRequested();
                    // Word and PowerPoint each produce a single PDF at OutputPath index 1.
                    dynamic doc = documentObject; string output = OutputPath(directory, 1);
                    stage = "WORD_EXPORT";
                    evidence.Record("EXPORT_CALL", "CALL_INTENT");
                    doc.ExportAsFixedFormat(output, 17, OpenAfterExport: false);
                    evidence.Record("EXPORT_RETURNED", "COM_RETURNED");
                    stopToken.ThrowIfRequested();
                    // The Word part is named after the snapshot file and carries no print-area
                    // label.
                    selectedExports.Add((Path.GetFileName(request.SnapshotPath), output, null));
                    break;
                }
                case OfficeDocumentKind.Xlsx:
                {
                    stage = "EXCEL_OPTIONS";
                    // Events and link prompts are switched off and read back; Visible and
                    // DisplayAlerts are set but not verified.
                    app.Visible = false; app.DisplayAlerts = false; app.EnableEvents = false; app.AskToUpdateLinks = false;
                    if (Convert.ToBoolean(app.EnableEvents) || Convert.ToBoolean(app.AskToUpdateLinks)) throw new InvalidOperationException("OFFICE_EVENT_CONTROL_UNAVAILABLE");
                    stage = "EXCEL_WORKBOOKS";
                    collectionObject = app.Workbooks;
                    dynamic workbooks = collectionObject;
                    if (Convert.ToInt32(workbooks.Count) != 0) throw new InvalidOperationException("OFFICE_INSTANCE_CONTAINS_OTHER_DOCUMENTS");
                    // An empty workbook is added before calculation settings change; as
                    // calculationGuard it is one of the handles cleanup expects to find open.
                    stage = "EXCEL_CALCULATION_GUARD"; calculationGuard = workbooks.Add();
                    // Calculation is set and read back before opening and read again in the
                    // EXCEL_CALCULATION_VERIFY step, so a change caused by opening the workbook
                    // stops the run.
                    stage = "EXCEL_CALCULATION_CONTROL"; app.Calculation = -4135; app.CalculateBeforeSave = false;
                    if (Convert.ToInt32(app.Calculation) != -4135) throw new InvalidOperationException("OFFICE_CALC_CONTROL_UNAVAILABLE");
                    stage = "EXCEL_OPEN";
                    stopToken.ThrowIfRequested();
                    evidence.Record("CUSTOMER_OPEN_CALL", "CALL_INTENT");
                    // The snapshot opens read-only with UpdateLinks 0, skipping the read-only
                    // recommendation and the recent-files list.
                    documentObject = workbooks.Open(request.SnapshotPath, UpdateLinks: 0, ReadOnly: true, IgnoreReadOnlyRecommended: true, AddToMru: false);
                    RecordOpened(evidence, documentObject, request);
                    stopToken.ThrowIfRequested();
                    stage = "EXCEL_CALCULATION_VERIFY";
                    if (Convert.ToInt32(app.Calculation) != -4135) throw new InvalidOperationException("OFFICE_CALC_MODE_CHANGED");
                    dynamic opened = documentObject; stage = "EXCEL_WORKSHEETS"; object worksheets = opened.Worksheets;
                    try
                    {
                        dynamic sheets = worksheets;
                        // Sheets come from the package inspection, not from Office; hidden ones
                        // are kept only when IncludeHiddenSheets is set.
                        OfficeWorksheet[] selected = snapshotInspection.Worksheets.Where(w => request.Options.IncludeHiddenWorksheets || !w.Hidden).ToArray();
                        foreach (var selectedSheet in selected)
                        {
                            stage = "EXCEL_SHEET_SELECT";
                            // Each sheet call is wrapped in OfficeRejectedCallRetry.Run, which
                            // also receives the stop check.
                            object item = OfficeRejectedCallRetry.Run<object>(() => sheets.Item(selectedSheet.SheetId), stopToken.ThrowIfRequested);
                            try
                            {
                                dynamic sheet = item;
                                // The sheet Office returns for the inspected SheetId must carry
                                // the inspected name; a mismatch stops the run with
                                // WORKSHEET_ORDER_CHANGED.
                                if (OfficeRejectedCallRetry.Run<string>(() => (string)sheet.Name, stopToken.ThrowIfRequested) != selectedSheet.Name) throw new InvalidDataException("WORKSHEET_ORDER_CHANGED");
                                if (selectedSheet.Hidden) OfficeRejectedCallRetry.Run(() => { sheet.Visible = -1; }, stopToken.ThrowIfRequested);
                                // Output indexes follow selectedExports.Count + 1, so three
                                // selected sheets become parts 1, 2 and 3 in selection order.
                                string output = OutputPath(directory, selectedExports.Count + 1);
                                stage = "EXCEL_SHEET_EXPORT";
                                stopToken.ThrowIfRequested();
                                evidence.Record("EXPORT_CALL", "CALL_INTENT");
                                sheet.ExportAsFixedFormat(0, output, IgnorePrintAreas: false, OpenAfterPublish: false);
                                evidence.Record("EXPORT_RETURNED", "COM_RETURNED");
                                stopToken.ThrowIfRequested();
                                // The sheet name is also passed as the print-area label, which
                                // PdfPageManifest.ReadAsync receives during output validation.
                                selectedExports.Add((selectedSheet.Name, output, selectedSheet.Name));
                            }
                            finally { Release(item); }
                        }
                        // Without SeparateWorksheets, a single selected sheet reuses its sheet PDF
                        // as the workbook result; with several, every unselected sheet is looked
                        // up and hidden before the whole workbook is exported again.
                        if (!request.Options.SeparateWorksheets)
                        {
                            if (selected.Length == 1) singleWorkbook = true;
                            else
                            {
                                foreach (var entry in snapshotInspection.Worksheets.Where(w => !selected.Contains(w)))
                                {
                                    stage = "EXCEL_WORKBOOK_SCOPE_LOOKUP";
                                    object sheetObject = OfficeRejectedCallRetry.Run<object>(() => sheets.Item(entry.SheetId), stopToken.ThrowIfRequested);
                                    try { stage = "EXCEL_WORKBOOK_SCOPE_VISIBILITY"; OfficeRejectedCallRetry.Run(() => { ((dynamic)sheetObject).Visible = 0; }, stopToken.ThrowIfRequested); }
                                    finally { Release(sheetObject); }
                                }
                                // The workbook PDF takes the next index after the sheet parts, so
                                // after two sheets it becomes part 3.
                                workbookPdf = OutputPath(directory, selectedExports.Count + 1);
                                stage = "EXCEL_WORKBOOK_EXPORT"; stopToken.ThrowIfRequested(); evidence.Record("EXPORT_CALL", "CALL_INTENT"); opened.ExportAsFixedFormat(0, workbookPdf, IgnorePrintAreas: false, OpenAfterPublish: false); evidence.Record("EXPORT_RETURNED", "COM_RETURNED"); stopToken.ThrowIfRequested();
                            }
                        }
                    }
                    finally { Release(worksheets); }
                    break;
                }
                case OfficeDocumentKind.Pptx:
                {
                    // PowerPoint sets only DisplayAlerts here; its macro control was already set
                    // and verified in SECURITY_CONTROLS.
                    stage = "PPT_ALERTS"; app.DisplayAlerts = 1;
                    collectionObject = app.Presentations;
                    dynamic presentations = collectionObject;
                    if (Convert.ToInt32(presentations.Count) != 0) throw new InvalidOperationException("OFFICE_INSTANCE_CONTAINS_OTHER_DOCUMENTS");
                    stage = "PPT_OPEN";
                    stopToken.ThrowIfRequested();
                    evidence.Record("CUSTOMER_OPEN_CALL", "CALL_INTENT");
                    documentObject = presentations.Open(request.SnapshotPath, ReadOnly: -1, Untitled: 0, WithWindow: 0);
                    RecordOpened(evidence, documentObject, request);
                    stopToken.ThrowIfRequested();
                    dynamic pres = documentObject; string output = OutputPath(directory, 1);
                    stage = "PPT_EXPORT";
                    evidence.Record("EXPORT_CALL", "CALL_INTENT");
                    // The MicrosoftOffice family exports through PowerPointNativeBinding and other
                    // families call ExportAsFixedFormat with positional arguments; both pass
                    // whether hidden slides are included.
                    if (request.Engine.Family == OfficeEngineFamily.MicrosoftOffice)
                    {
                        PowerPointNativeBinding.ExportPdf(documentObject, output, request.Options.IncludeHiddenSlides);
                    }
                    else
                    {
                        pres.ExportAsFixedFormat(output, 2, 2, 0, 1, 1, request.Options.IncludeHiddenSlides ? -1 : 0);
                    }
                    evidence.Record("EXPORT_RETURNED", "COM_RETURNED");
                    stopToken.ThrowIfRequested();
                    selectedExports.Add((Path.GetFileName(request.SnapshotPath), output, null));
                    break;
                }
                default: throw new InvalidDataException("UNSUPPORTED_OFFICE_KIND");
            }

            stage = "OUTPUT_VALIDATION";
            stopToken.ThrowIfRequested();
            // Each part's PDF is read into a page manifest, hashed and sized; a failure on any
            // part fails the whole request.
            var normalized = new List<NormalizedPart>();
            foreach (var item in selectedExports)
            {
                var pages = await PdfPageManifest.ReadAsync(item.PdfPath, item.PrintArea);
                normalized.Add(new(item.SourceName, item.PdfPath, await OfficeDocumentNormalizer.HashAsync(item.PdfPath), new FileInfo(item.PdfPath).Length, pages));
            }
            // A single-sheet workbook keeps its one part but renames it after the snapshot file,
            // so the result names the workbook rather than the sheet.
            if (singleWorkbook)
            {
                if (normalized.Count != 1) throw new InvalidDataException("WORKBOOK_PAGE_MAP_UNCERTAIN");
                var part = normalized[0];
                normalized = [new(Path.GetFileName(request.SnapshotPath), part.FixedDocumentPath, part.Sha256, part.Length, part.Pages)];
            }
            // The workbook PDF must have exactly as many pages as all sheet parts together; each
            // page takes the matching sheet page's metadata and only its own OutputPage.
            // Sheets of 2 and 3 pages map workbook pages 1–2 to the first and 3–5 to the second,
            // while a 6-page workbook throws.
            if (workbookPdf is not null)
            {
                var workbookPages = await PdfPageManifest.ReadAsync(workbookPdf, null);
                var mapping = normalized.SelectMany(p => p.Pages).ToArray();
                if (workbookPages.Count != mapping.Length) throw new InvalidDataException("WORKBOOK_PAGE_MAP_UNCERTAIN");
                var pages = workbookPages.Select((p, i) => mapping[i] with { OutputPage = p.OutputPage }).ToArray();
                var part = new NormalizedPart(Path.GetFileName(request.SnapshotPath), workbookPdf, await OfficeDocumentNormalizer.HashAsync(workbookPdf), new FileInfo(workbookPdf).Length, pages);
                // Evidence keeps both the sheet parts and the workbook part, but only the workbook
                // part is returned.
                evidence.RecordWorkbookExports(normalized, part);
                normalized = [part];
            }
            // The snapshot is hashed again after Office had it open, and any change fails the run
            // even though it was opened read-only.
            if (await OfficeDocumentNormalizer.HashAsync(request.SnapshotPath) != request.SnapshotSha256) throw new InvalidDataException("READONLY_SOURCE_CHANGED");
            if (runtime is not null) { stage = "RUNTIME_CONVERTED"; await runtime.CheckpointAsync("CONVERTED"); }
            stopToken.ThrowIfRequested();
            await WriteResult(directory, new OfficeWorkerResult(true, null, normalized));
            return 0;
        }
        catch (Exception exception)
        {
            // The rejected-signature diagnostic is written for every failure, before the failure
            // result.
            WriteRejectedSignatureDiagnostic(directory, runtime, stage, exception);
            // A failure result is written only when the directory exists, is named like a request
            // id and holds no result yet, so a result already on disk is kept.
            if (directory is not null && Directory.Exists(directory) && Guid.TryParseExact(Path.GetFileName(directory), "N", out _) && !File.Exists(Path.Combine(directory, "result.json")))
            {
                string[] sentinelDiagnostics =
                [
                    "OFFICE_PROCESS_NOT_EXCLUSIVELY_OWNED", "OFFICE_PROCESS_IDENTITY_MISMATCH", "OFFICE_MACRO_CONTROL_UNAVAILABLE",
                    "OFFICE_FIELD_CONTROL_UNAVAILABLE", "OFFICE_EVENT_CONTROL_UNAVAILABLE", "OFFICE_CALC_CONTROL_UNAVAILABLE",
                    "OFFICE_CALC_MODE_CHANGED", "OFFICE_INSTANCE_CONTAINS_OTHER_DOCUMENTS", "OFFICE_WORD_PROBE_OPEN_RETURNED_NULL",
                    "OFFICE_CUSTOMER_OPEN_RETURNED_NULL", "OFFICE_CUSTOMER_OPEN_NOT_COM_OBJECT", "OFFICE_CUSTOMER_DOCUMENT_MISMATCH",
                    "OFFICE_CUSTOMER_PROCESS_UNCONFIRMED", "OFFICE_INTERACTIVE_CONTEXT_REQUIRED", "ENGINE_CHANGED", "READONLY_SOURCE_CHANGED"
                ];
                // Known messages pass through unchanged; anything else becomes
                // OFFICE_{stage}_{type}_{HResult}, so a COMException with HResult -2147467259
                // during EXCEL_OPEN becomes OFFICE_EXCEL_OPEN_COMException_80004005.
                bool knownDiagnostic = sentinelDiagnostics.Contains(exception.Message) || exception.Message == "OFFICE_EVIDENCE_REQUEST_CHANGED"
                    || exception.Message.StartsWith("OFFICE_INSTALLATION_", StringComparison.Ordinal) || exception.Message.StartsWith("OFFICE_RUNTIME_", StringComparison.Ordinal);
                string diagnostic = knownDiagnostic ? exception.Message : $"OFFICE_{stage}_{exception.GetType().Name}_{exception.HResult:X8}";
                await WriteResult(directory, new OfficeWorkerResult(false, diagnostic, null));
            }
            return 2;
        }
        finally
        {
            // releaseRegistered starts true but is always overwritten by TryRelease below; both it
            // and cleaned gate exit confirmation and go into the trace.
            bool cleaned = false; bool releaseRegistered = true;
            OfficeCleanupTrace? trace = null;
            // Each trace and evidence call is wrapped on its own so a failing evidence write
            // cannot prevent the Office cleanup that follows.
            try { trace = evidence?.BeginCleanupTrace(); } catch { }
            try { evidence?.Record("CLEANUP_ATTEMPT", "CALL_INTENT"); } catch { }
            trace?.Record(new OfficeCleanupObservation("OWNERSHIP", -1, "RETURNED", ownershipVerified), "instance");
            // Without proven ownership the instance is never closed or quit; at most its macro
            // setting is restored.
            if (!ownershipVerified && previousAutomationSecurity.HasValue && appObject is not null)
            {
                try { ((dynamic)appObject).AutomationSecurity = previousAutomationSecurity.Value; } catch { }
            }
            try
            {
                if (ownershipVerified && appObject is not null)
                {
                    // The handles cleanup may close are the snapshot, the Excel calculation guard
                    // and any probe still open, with nulls dropped.
                    object[] handles = new object?[] { documentObject, calculationGuard, ownershipProbe }.OfType<object>().ToArray();
                    bool? collectionAvailable = null, userControlled = null; int? expectedCount = null, observedCount = null;
                    // The predicate returns true only when the collection exists, Word is not user
                    // controlled, every remaining handle is one of ours and the collection count
                    // equals the remaining handles; a document plus the calculation guard expect a
                    // workbook count of 2, so a third workbook blocks cleanup.
                    cleaned = OfficeCleanupPolicy.TryCleanup(ownershipVerified, handles, remaining =>
                    {
                        expectedCount = remaining.Count;
                        collectionAvailable = collectionObject is not null;
                        if (collectionObject is null) return false;
                        observedCount = Convert.ToInt32(((dynamic)collectionObject).Count);
                        userControlled = request!.Engine.Kind == OfficeDocumentKind.Docx && Convert.ToBoolean(((dynamic)appObject!).UserControl);
                        return userControlled == false && observedCount == expectedCount && remaining.All(h => handles.Contains(h));
                    }, handle => CloseProbe(handle, request!.Engine.Kind), () => ((dynamic)appObject!).Quit(), o => trace?.Record(o, "instance", collectionAvailable, userControlled, expectedCount, observedCount));
                }
            }
            catch
            {
                cleaned = false; // Suppress COM-boundary cleanup exceptions; retention policy will observe failure.
            }
            // Roles follow the array order passed to TryRelease, so trace index 0 is the probe and
            // 4 the application; any other index is labeled instance.
            string[] releaseRoles = ["ownership-probe", "document", "calculation-guard", "collection", "application"];
            releaseRegistered = OfficeCleanupPolicy.TryRelease(new object?[] { ownershipProbe, documentObject, calculationGuard, collectionObject, appObject }, Release, o => trace?.Record(o, o.Index >= 0 && o.Index < releaseRoles.Length ? releaseRoles[o.Index] : "instance"));
            bool exitConfirmed = false;
            // Exit is awaited for up to five seconds only when activation happened, ownership was
            // proven and both cleanup and release succeeded; otherwise a SKIPPED exit observation
            // is traced.
            if (activationAttempted && ownershipVerified && cleaned && releaseRegistered && evidence?.Native is not null)
                exitConfirmed = await OfficeWorkerFinalizerDrain.ConfirmExitAsync(evidence.Native, TimeSpan.FromSeconds(5), o => trace?.Record(o, "instance"));
            else trace?.Record(new OfficeCleanupObservation("EXIT", -1, "SKIPPED", false), "instance");
            // Any activation without confirmed exit leaves the retain and warning flags, each
            // written only if absent and with its own failure ignored.
            if (activationAttempted && !exitConfirmed && directory is not null)
                foreach (string flag in new[] { "retain-office.flag", "cleanup-warning.flag" })
                    try { if (!File.Exists(Path.Combine(directory, flag))) OfficeWorkerEvidence.WriteNew(directory, flag, Encoding.UTF8.GetBytes("Office activation/cleanup was not confirmed; retain the instance for explicit review.")); } catch { }
            // The trace is finished and anchored into evidence before evidence itself is finished.
            try { if (trace is not null) { trace.Finish(cleaned, releaseRegistered, exitConfirmed); evidence!.AnchorCleanupTrace(trace); } } catch { }
            try { evidence?.Finish(activationAttempted, exitConfirmed); } catch { }
            if (runtime is not null)
                try
                {
                    try
                    {
                        // The runtime cleanup checkpoint runs last; its failure is written to
                        // runtime-cleanup-error.json with ReleaseApproved false, and
                        // RetainUntilProcessExit is called whether or not the checkpoint succeeds.
                        await runtime.CheckpointAsync("CLEANUP");
                    }
                    catch (Exception retentionException)
                    {
                        WriteRejectedSignatureDiagnostic(directory, runtime, "RUNTIME_CLEANUP", retentionException);
                        try { OfficeWorkerRuntimeAdmission.AtomicWrite(directory!, "runtime-cleanup-error.json", JsonSerializer.SerializeToUtf8Bytes(new { runtime.Ticket.RequestId, runtime.Ticket.Nonce, Error = retentionException.ToString(), ReleaseApproved = false }), () => { }); } catch { }
                    }
                }
                finally { runtime.RetainUntilProcessExit(); }
        }
    }

    private static void WriteRejectedSignatureDiagnostic(string? root, OfficeWorkerRuntimeAdmission? runtime,
        string phase, Exception error)
    {
        // Does nothing without a root, without admission or when the error is not a recognised
        // signature failure.
        if (root is null || runtime is null || OfficeRuntimeGeneratedDelegates.SignatureFailure(error) is not { } failure) return;
        // Any failure while writing is swallowed, so the diagnostic never replaces the exception
        // that triggered it.
        try
        {
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            var ticket = runtime.Ticket;
            // Records the ticket scope, the worker's identity and the error, always with
            // ReleaseApproved set to false.
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Scope = "DevelopmentRejectedDelegateSignatureOnly",
                RequestId = ticket.RequestId, RequestSha256 = ticket.RequestSha256, Nonce = ticket.Nonce, PlanSha256 = ticket.PlanSha256,
                Phase = phase, Worker = OfficeWorkerRuntimeAdmission.ReadIdentity(current), ErrorCode = error.Message, Diagnostic = failure,
                RecordedUtc = DateTimeOffset.UtcNow, ReleaseApproved = false,
            });
            // The phase is part of the file name; "worker-run" gives
            // delegate-signature-failure-worker-run.json.
            OfficeWorkerRuntimeAdmission.AtomicWrite(root, $"delegate-signature-failure-{phase}.json", data, runtime.Reverify);
        } catch { }
    }

    private static void RecordOpened(OfficeWorkerEvidence evidence, object? document, OfficeWorkerRequest request)
    {
        if (document is null) throw new InvalidOperationException("OFFICE_CUSTOMER_OPEN_RETURNED_NULL");
        if ((System.Runtime.InteropServices.Marshal.IsComObject(document) != true)) throw new InvalidOperationException("OFFICE_CUSTOMER_OPEN_NOT_COM_OBJECT");
        // The opened document's full path must equal the snapshot path case-insensitively, and
        // Word, Excel or PowerPoint must report it as read-only.
        if (!string.Equals(Path.GetFullPath((string)((dynamic)document).FullName), Path.GetFullPath(request.SnapshotPath), StringComparison.OrdinalIgnoreCase)
            || !Convert.ToBoolean(((dynamic)document).ReadOnly))
            throw new InvalidOperationException("OFFICE_CUSTOMER_DOCUMENT_MISMATCH");
        var native = evidence.Native
            ?? throw new InvalidOperationException("OFFICE_CUSTOMER_PROCESS_UNCONFIRMED");
        // Re-reads the live process so that a process replaced after start-up is caught at the
        // moment of opening.
        using var customer = System.Diagnostics.Process.GetProcessById(native.ProcessId);
        if (customer.HasExited
            || customer.StartTime.ToUniversalTime().Ticks != native.StartTimeUtcTicks
            || !string.Equals(customer.MainModule?.FileName, native.ExecutablePath,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("OFFICE_CUSTOMER_PROCESS_UNCONFIRMED");
        evidence.Record("CUSTOMER_OPEN_RETURNED", "VERIFIED_CUSTOMER_DOCUMENT");
    }

    private static bool ExclusivelyContains(object collection, IReadOnlyList<object> expected, Action<int>? observedCount = null)
    {
        dynamic documents = collection;
        // Items are fetched by index, compared by COM identity and each released afterwards
        // through the release callback.
        return OfficeCleanupPolicy.ExclusivelyContains(expected, () => Convert.ToInt32(documents.Count), index => documents.Item(index), SameComIdentity,
            current => { if (Marshal.IsComObject(current)) Marshal.ReleaseComObject(current); }, observedCount);
    }

    /// <summary>
    /// Two COM wrappers refer to the same object when their IUnknown pointers are equal, the COM
    /// identity rule.
    /// </summary>
    private static bool SameComIdentity(object left, object right)
    {
        if (ReferenceEquals(left, right)) return true;
        if (!Marshal.IsComObject(left) || !Marshal.IsComObject(right)) return false;
        var leftIdentity = Marshal.GetIUnknownForObject(left);
        try
        {
            var rightIdentity = Marshal.GetIUnknownForObject(right);
            // Each GetIUnknownForObject call adds a reference, so both pointers are released
            // whatever the comparison returns.
            try { return leftIdentity == rightIdentity; } finally { Marshal.Release(rightIdentity); }
        } finally { Marshal.Release(leftIdentity); }
    }

    private static string OutputPath(string root, int index)
    {
        // Index 1 becomes part-0001.pdf; the name must resolve inside root.
        var path = Path.Combine(root, $"part-{index:D4}.pdf");
        OfficeDocumentNormalizer.EnsureInside(root, path);
        // An existing part is refused rather than overwritten.
        if (File.Exists(path)) throw new IOException("OUTPUT_ALREADY_EXISTS");
        return path;
    }

    private static void WriteOwnershipProbe(string path)
    {
        // Writes a minimal three-entry OPC package: content types, package relationships and one
        // document part.
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(System.Text.Encoding.UTF8.GetBytes(text));
        }
        Add("[Content_Types].xml", "<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/><Default Extension='xml' ContentType='application/xml'/><Override PartName='/word/document.xml' ContentType='application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml'/></Types>");
        Add("_rels/.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='r1' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument' Target='word/document.xml'/></Relationships>");
        Add("word/document.xml", "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body><w:p><w:r><w:t>PrintSplitter isolated ownership probe</w:t></w:r></w:p></w:body></w:document>");
    }

    private static async Task WriteResult(string root, OfficeWorkerResult result)
    {
        // Writing to a temporary file and then moving it means readers never see a partial result;
        // the move does not overwrite, so a second result in the same root throws.
        var temporary = Path.Combine(root, "result.tmp.json");
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(result));
        File.Move(temporary, Path.Combine(root, "result.json"));
    }

    private static void Release(object? value)
    {
        // Drops every runtime reference to a COM object; values that are not COM objects are
        // ignored.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }

    private static void CloseProbe(object? probe, OfficeDocumentKind kind)
    {
        dynamic target = probe!;
        // For WordDocument the object is marked as saved (-1) and then closed; other kinds are
        // closed with SaveChanges false.
        if (kind == OfficeDocumentKind.Docx) { target.Saved = -1; target.Close(); }
        else target.Close(false);
    }
}
