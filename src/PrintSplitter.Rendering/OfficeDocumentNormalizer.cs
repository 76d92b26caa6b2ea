/*
 * Turns an office source file into validated PDF parts. It first checks the requested engine
 * against the installation binding, when one is given, and the installed-engine catalog, and rejects cloud
 * placeholders and out-of-scope options. It then either returns a cached result that re-validates
 * or runs the out-of-process worker. NormalizeAsync holds a generation admission lease for the
 * whole call and a per-partition ownership token during conversion, so only one conversion can
 * target a cache partition at a time. Worker output is read from its result, re-validated,
 * staged and published into the render cache, and the source is rehashed to catch edits made
 * mid-conversion.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

public sealed class OfficeDocumentNormalizer(IOfficeEngineCatalog catalog, IOfficeWorkerRunner runner, IOfficeStorageBudget? storageBudget = null, OfficeInstallationBinding? expectedInstallation = null) : IDocumentNormalizer
{
    /// <summary>
    /// Falls back to a new OfficeStorageBudget when none is injected; RunWorkerAsync checks it
    /// repeatedly against the scratch root.
    /// </summary>
    private readonly IOfficeStorageBudget _storage = storageBudget ?? new OfficeStorageBudget();
    /// <summary>
    /// Init-only, so another verifier can be supplied in an object initializer; otherwise
    /// OfficeInstallationIdentity.Default checks the binding.
    /// </summary>
    internal IOfficeInstallationVerifier InstallationVerifier { get; init; } = OfficeInstallationIdentity.Default;
    public async Task<NormalizedDocument> NormalizeAsync(NormalizeRequest request, CancellationToken ct = default)
    {
        // The check runs only when a binding is given; App.xaml.cs gives none, so there the catalog
        // lookup below is the first check. With a binding, verification is offloaded to the thread
        // pool and runs first, so an engine that fails it is rejected before any file access.
        if (expectedInstallation is not null)
            await Task.Run(() => InstallationVerifier.Verify(expectedInstallation, request.Engine, ct), ct).ConfigureAwait(false);
        var engines = await catalog.GetInstalledAsync(ct).ConfigureAwait(false);
        // The requested descriptor must equal an installed engine on every identity field, with
        // the path compared case-insensitively, and that engine must have no
        // ConversionBlockReason. A hand-built or stale descriptor, or an engine the catalog
        // flagged as blocked, fails here.
        if (!engines.Any(e => e.Family == request.Engine.Family && e.Kind == request.Engine.Kind && e.ProgId == request.Engine.ProgId && string.Equals(e.ExecutablePath, request.Engine.ExecutablePath, StringComparison.OrdinalIgnoreCase) && e.Version == request.Engine.Version && e.ConversionBlockReason is null)) throw new InvalidOperationException("OFFICE_ENGINE_IDENTITY_CONFLICT");
        if (!File.Exists(request.OriginalPath)) throw new FileNotFoundException(SR.Get("Render.Office.SourceNotFound"));
        var info = new FileInfo(request.OriginalPath);
        // Offline and recall attributes mark files whose data must be recalled from remote storage
        // before reading, so such sources are refused before any read.
        var cloudPlaceholder = (info.Attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
        if (cloudPlaceholder) throw new InvalidOperationException("OFFICE_CLOUD_SOURCE_UNSUPPORTED");
        var inspection = OfficePackageInspector.Inspect(request.OriginalPath);
        // The freshly inspected kind must equal the kind of the engine the caller chose for it; a
        // mismatch means the file changed between the two checks.
        if (inspection.Kind != request.Engine.Kind) throw new InvalidOperationException("OFFICE_SOURCE_TOCTOU_CHANGED");
        ValidateScope(inspection, request.Options);
        var generation = await OfficeGenerationLedger.AcquireAsync(request.ManagedWorkDirectory, ct).ConfigureAwait(false);
        // Passing CancellationToken.None means the delegate always runs even if ct is already
        // cancelled. The lease is released in the outer finally on every exit, including cache
        // hits.
        OfficeAdmissionLease lease = await Task.Run(() => generation.AcquireAdmission(), CancellationToken.None).ConfigureAwait(false);
        try
        {
            // Each call gets its own run directory under the generation root, named by the request
            // id, and the request, the source snapshot and all outputs go inside it.
            var root = Path.Combine(generation.GenerationRoot, request.RequestId.ToString("N"));
            var requestPath = Path.Combine(root, "request.json");
            var snapshotPath = Path.Combine(root, "source" + Path.GetExtension(request.OriginalPath).ToLowerInvariant());
            var originalHash = await HashAsync(request.OriginalPath, ct).ConfigureAwait(false);
            // The same bytes at a different path, or with different options, engine or binding,
            // produce a different key and so a different partition.
            var key = ComputeCacheKey(request.OriginalPath, originalHash, request.Engine, request.Options, expectedInstallation);
            var finalCacheRoot = OfficeRenderCache.Default.PartitionDirectory(key);
            // New output is staged into a uniquely suffixed sibling of the final partition, so
            // partially written results never appear at finalCacheRoot.
            var cacheRoot = finalCacheRoot + ".incoming." + Guid.NewGuid().ToString("N");
            var cacheManifest = Path.Combine(finalCacheRoot, "manifest.json");
            // A hit needs the partition, a generation check for this key, and the manifest file. A
            // manifest that deserializes to null or fails validation falls through to a fresh
            // conversion. A path outside the partition or a reparse point throws instead.
            if (Directory.Exists(finalCacheRoot) && OfficeCacheGeneration.TryValidate(generation.GenerationHash, key) && File.Exists(cacheManifest))
            {
                var manifestBytes = await File.ReadAllBytesAsync(cacheManifest, ct).ConfigureAwait(false);
                var candidate = JsonSerializer.Deserialize(manifestBytes, OfficeJsonContext.Default.NormalizedDocument);
                if (candidate is not null && await ValidateAsync(candidate, finalCacheRoot, ct).ConfigureAwait(false)) return candidate;
            }

            var workerRequest = new OfficeWorkerRequest(request.RequestId, snapshotPath, originalHash, request.Engine, request.Options)
            {
                ExpectedInstallation = expectedInstallation
            };
            // Registration is keyed by the final partition, so a second concurrent conversion with
            // the same key fails at once instead of waiting; the inner finally releases the token.
            if (!OfficeRuntimeOwnershipRegistry.TryRegister(finalCacheRoot, new(generation.GenerationRoot, key), out var ownerToken))
                throw new InvalidOperationException(SR.Get("Render.Office.ConvertAlreadyRunning"));
            try
            {
                Directory.CreateDirectory(root);
                _storage.BeforePreparation(root, info.Length);
                // The worker converts a snapshot inside its run directory, never the caller's file.
                File.Copy(request.OriginalPath, snapshotPath);
                if (await HashAsync(snapshotPath, ct).ConfigureAwait(false) != originalHash) throw new InvalidDataException(SR.Get("Render.Office.SourceChangedDuringConvert"));
                var requestJson = JsonSerializer.Serialize(workerRequest, OfficeJsonContext.Default.OfficeWorkerRequest);
                await File.WriteAllTextAsync(requestPath, requestJson, ct).ConfigureAwait(false);
                // The admission journal records the run before the worker starts and closes it once
                // the worker's evidence proves its cleanup.
                lease.Begin(requestPath, workerRequest, request.OriginalPath);
                var result = await RunWorkerAsync(requestPath, root, ct).ConfigureAwait(false);
                lease.TryComplete(result.Succeeded);
                if (!result.Succeeded) throw new InvalidDataException(result.ErrorCode ?? SR.Get("Render.Office.ConvertFailed"));
                // A differing hash after the worker finishes means the source was edited during
                // conversion, and the output is discarded.
                if (await HashAsync(request.OriginalPath, ct).ConfigureAwait(false) != originalHash) throw new InvalidDataException(SR.Get("Render.Office.SourceChangedDuringConvert"));
                var document = new NormalizedDocument(request.RequestId, new SourceProvenance(request.OriginalPath, snapshotPath, originalHash,
                    request.Engine.ExecutablePath, request.Engine.Version, request.Engine.Family, request.Options, DateTimeOffset.UtcNow), result.Parts);
                // Validating against root requires every path the worker reported to lie inside
                // the run directory before anything is staged.
                if (!await ValidateAsync(document, root, ct).ConfigureAwait(false))
                    throw new InvalidDataException(SR.Get("Render.Office.RenderOutputInvalidBeforeCache"));
                var staging = OfficeCacheGeneration.Stage(OfficeRenderCache.Default.Current, generation.GenerationHash, key, root, document, cacheRoot, ct);
                // Publication is refused if the generation no longer matches; the call then throws
                // before the manifest is committed.
                if (!OfficeCacheGeneration.TryPublishValidated(OfficeRenderCache.Default.Current, generation.GenerationHash, key, staging.Plan, ct)) throw new InvalidOperationException("OFFICE_RENDER_GENERATION_CHANGED");
                var published = staging.Plan.Document;
                // The manifest is written last, and the cache-hit path requires it, so a partition
                // that never reached this line is not served.
                OfficeCacheGeneration.CommitManifest(new OfficeCacheTransaction(generation.GenerationHash, key, finalCacheRoot, cacheRoot), published);
                return published;
            }
            finally { OfficeRuntimeOwnershipRegistry.Release(finalCacheRoot, ownerToken); }
        }
        finally
        {
            lease.Dispose();
        }
    }

    /// <summary>
    /// Windows' FILE_ATTRIBUTE_RECALL_ON_OPEN and FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS, which .NET's
    /// FileAttributes does not name.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000, RecallOnDataAccess = (FileAttributes)0x00400000;

    internal static string ComputeCacheKey(string source, string originalHash, OfficeEngineDescriptor Engine, NormalizeOptions Options, OfficeInstallationBinding? binding)
    {
        // Anonymous-object serialization makes property names and order part of the key. When
        // binding is null the ExpectedInstallation property is omitted entirely, so unbound keys
        // never collide with bound ones. The result is 64 uppercase hex characters.
        var bytes = binding is null ? JsonSerializer.SerializeToUtf8Bytes(new { source, originalHash, Engine, Options }) : JsonSerializer.SerializeToUtf8Bytes(new { source, originalHash, Engine, Options, ExpectedInstallation = binding });
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
    private async Task<OfficeWorkerResult> RunWorkerAsync(string requestPath, string root, CancellationToken ct)
    {
        // The budget is checked before the worker starts, about every 250 ms while it runs, and
        // once after it returns.
        _storage.DuringPreparation(root);
        // The linked source lets this method stop the worker on its own failures, such as a budget
        // exception, without cancelling the caller's token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pending = runner.RunAsync(requestPath, TimeSpan.FromMinutes(10), stop.Token);
        try
        {
            // Re-check the storage budget while the worker runs.
            while (!pending.IsCompleted)
            {
                // If ct fires, the delay completes cancelled and WhenAny returns it instead of
                // throwing; the next line turns that into OperationCanceledException, which the
                // catch handles by stopping the worker.
                if (await Task.WhenAny(pending, Task.Delay(250, ct)).ConfigureAwait(false) == pending) break;
                ct.ThrowIfCancellationRequested();
                _storage.DuringPreparation(root);
            }
            // The final check catches output written during the last polling interval.
            var result = await pending.ConfigureAwait(false); _storage.DuringPreparation(root); return result;
        }
        catch (Exception primary)
        {
            // Cancellation, budget exceptions and worker failures all land here. The worker is
            // then cancelled and given a bounded drain period, and the outcome decides whether
            // cleanup counts as confirmed.
            Exception? cancelFailure = null;
            Exception? cleanupFailure = null;
            string? cleanupCode = null;
            try { stop.Cancel(); } catch (Exception e) { cancelFailure = e; }
            // Give worker-side cleanup a bounded drain period before reporting the failure.
            try { var result = await pending.WaitAsync(OfficeWorkerStopRequest.DrainBudget, CancellationToken.None).ConfigureAwait(false); cleanupCode = result.CleanupErrorCode; }
            catch (Exception e) { cleanupFailure = e; }
            // Exceptions already marked cleanup-unconfirmed propagate unchanged. The one exception
            // is a cancellation raised on another token while the caller also cancelled: it is
            // rewrapped so it reports ct.
            if (primary is IOfficeCleanupUnconfirmed)
            {
                if (primary is OperationCanceledException normalization && ct.IsCancellationRequested && normalization.CancellationToken != ct) throw new OfficeCleanupCanceledException(primary.Message, ct, primary);
                throw;
            }
            // Cleanup counts as unconfirmed if cancelling threw, the drain timed out or reported
            // unconfirmed, or the worker returned a cleanup error code. Other drain failures are
            // ignored.
            if (cancelFailure is not null || cleanupFailure is IOfficeCleanupUnconfirmed || cleanupFailure is TimeoutException || cleanupCode is not null)
            {
                var failures = new List<Exception> { primary };
                // Reference checks keep one exception from appearing twice, for example when
                // awaiting pending rethrows the same exception that is already primary.
                if (cancelFailure is not null && !ReferenceEquals(primary, cancelFailure)) failures.Add(cancelFailure);
                if (cleanupFailure is not null && !failures.Any(e => ReferenceEquals(e, cleanupFailure))) failures.Add(cleanupFailure);
                var aggregate = new AggregateException(failures);
                var translated = primary.Message + SR.Get("Render.Office.WindowCleanupGuidance");
                // The primary message gets cleanup guidance appended, and every collected failure
                // travels as the inner AggregateException.
                if (primary is OperationCanceledException) throw new OfficeCleanupCanceledException(translated, ct, aggregate);
                throw new OfficeCleanupException(translated, "OFFICE_NORMALIZATION_FAILED", aggregate);
            }
            // With cleanup confirmed, a cancellation raised on another token, such as the linked
            // one, is reissued with ct when the caller has cancelled.
            if (primary is OperationCanceledException canceled && ct.IsCancellationRequested && canceled.CancellationToken != ct) throw new OperationCanceledException(primary.Message, primary, ct);
            throw;
        }
    }
    public static void ValidateScope(OfficePackageInspection inspection, NormalizeOptions options)
    {
        // Only output that keeps the document's page setup is supported.
        if (!options.PreservePageSetup) throw new InvalidDataException(SR.Get("Render.Office.PreservePageSetupOnly"));
        // Non-Excel sources may still pass a null or empty selection; only a non-empty one is
        // rejected.
        if (inspection.Kind != OfficeDocumentKind.Xlsx && options.SelectedWorksheets is { Count: > 0 }) throw new InvalidDataException(SR.Get("Render.Office.WorksheetSelectionExcelOnly"));
        if (inspection.Kind != OfficeDocumentKind.Xlsx) return;
        var selected = options.SelectedWorksheets;
        // Excel needs exactly one mode: all visible sheets, or an explicit non-empty list, never
        // both.
        if (!options.AllVisibleWorksheets && (selected is null || selected.Count == 0)) throw new InvalidDataException(SR.Get("Render.Office.SelectAtLeastOneWorksheet"));
        if (options.AllVisibleWorksheets && selected is { Count: > 0 }) throw new InvalidDataException(SR.Get("Render.Office.WorksheetSelectionConflict"));
        // Names are compared ordinally and case-sensitively. For example, ["Sheet1","Sheet1"] has
        // 1 distinct name of 2 and fails, as does "sheet1" when the workbook only has "Sheet1".
        if (selected is not null && (selected.Distinct(StringComparer.Ordinal).Count() != selected.Count || selected.Any(name => !inspection.Worksheets.Any(s => s.Name == name)))) throw new InvalidDataException(SR.Get("Render.Office.WorksheetDuplicateOrMissing"));
        if (selected is not null && !options.IncludeHiddenWorksheets && inspection.Worksheets.Any(s => s.Hidden && selected.Contains(s.Name))) throw new InvalidDataException(SR.Get("Render.Office.HiddenWorksheetNotAllowed"));
        // A workbook whose sheets are all hidden cannot satisfy the all-visible mode.
        if (options.AllVisibleWorksheets && inspection.Worksheets.All(s => s.Hidden)) throw new InvalidDataException(SR.Get("Render.Office.NoVisibleWorksheets"));
    }
    public static async Task<string> HashAsync(string path, CancellationToken ct = default)
    {
        // The share mode lets other processes write or delete the file while it is read, so the
        // hash reflects the bytes seen at that moment; hashing before and after conversion
        // compares two such readings.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.Asynchronous);
        var bytes = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(bytes);
    }
    private static async Task<bool> ValidateAsync(NormalizedDocument result, string root, CancellationToken ct)
    {
        // An empty part list is invalid. Confinement failures throw, while content mismatches only
        // return false.
        if (result.Parts.Count == 0) return false;
        EnsureInside(root, result.Provenance.OriginalSnapshotPath);
        if (!File.Exists(result.Provenance.OriginalSnapshotPath) || await HashAsync(result.Provenance.OriginalSnapshotPath, ct).ConfigureAwait(false) != result.Provenance.OriginalSha256) return false;
        foreach (var part in result.Parts)
        {
            EnsureInside(root, part.FixedDocumentPath);
            // Each part must be an existing .pdf inside root whose size and SHA-256 match. It
            // needs at least one page, OutputPage numbered 1..n in order, and finite positive
            // sizes. For example, pages numbered 1,3 fail SequenceEqual against 1,2.
            if (Path.GetExtension(part.FixedDocumentPath).ToLowerInvariant() != ".pdf" || !File.Exists(part.FixedDocumentPath) || new FileInfo(part.FixedDocumentPath).Length != part.Length || part.Pages.Count == 0 || !part.Pages.Select(p => p.OutputPage).SequenceEqual(Enumerable.Range(1, part.Pages.Count)) || part.Pages.Any(p => !double.IsFinite(p.WidthDip) || !double.IsFinite(p.HeightDip) || p.WidthDip <= 0 || p.HeightDip <= 0) || await HashAsync(part.FixedDocumentPath, ct).ConfigureAwait(false) != part.Sha256) return false;
            var actualPages = await PdfPageManifest.ReadAsync(part.FixedDocumentPath, null, ct).ConfigureAwait(false);
            // The PDF is then parsed, and its page count and each page's size must agree with the
            // manifest within 0.1 DIP.
            if (actualPages.Count != part.Pages.Count || actualPages.Where((p, index) => Math.Abs(p.WidthDip - part.Pages[index].WidthDip) > .1 || Math.Abs(p.HeightDip - part.Pages[index].HeightDip) > .1).Any()) return false;
        }
        return true;
    }
    public static void EnsureInside(string root, string path)
    {
        // The trailing separator stops a sibling such as "render-x" from passing the prefix test
        // for "render". The comparison ignores case.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(SR.Get("Render.Office.PathOutOfScope"));
        RejectReparseAncestors(path);
    }
    private static void RejectReparseAncestors(string path)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        if (file.Exists && file.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException(SR.Get("Render.Office.ReparsePointBlocked"));
        // After the target itself, every ancestor directory up to the drive root is checked, so a
        // junction anywhere above the file, even above root, is refused.
        for (var dir = Directory.Exists(path) ? new DirectoryInfo(path) : file.Directory; dir is not null; dir = dir.Parent)
            if (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException(SR.Get("Render.Office.ReparsePointBlocked"));
    }
}
