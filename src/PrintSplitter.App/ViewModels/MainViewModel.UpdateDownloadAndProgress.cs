/*
 * Stages and verifies signed update packages, builds the paper-loading summary shown before a run,
 * and folds printer progress callbacks into batch totals. The update download uses a catalog
 * generation counter, and it re-checks confirmation, expiry and the feedback binding after each
 * await, so a stale catalog is never published. Progress state lives under `_progressSync`, and
 * property-change events are raised only after the lock is released.
 */
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.WindowsPrinting;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Stages and verifies the publisher-signed update package.
    /// </summary>
    public async Task DownloadUpdateAsync(CancellationToken cancellationToken)
    {
        // The generation is captured once, so that if the catalog is replaced during any await
        // below, the comparisons fail and the method abandons the download.
        var generation = _updateCatalogGeneration;
        var catalog = _currentUpdateCatalog
            ?? throw new DomainValidationException("UPDATE_CATALOG_MISSING");
        // This flag is set before the try, so the finally clears it, resets the confirmation and
        // notifies on every exit, including the early returns.
        _updatePreparationActive = true;
        StagedUpdatePackage? staged = null;
        try
        {
            if (!UpdateDownloadConfirmed
                || generation != _updateCatalogGeneration
                || catalog.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                return;
            }
            UpdateCatalogStatus = SR.Get("Vm.Updates.Downloading");

            var updateBaseDirectory = Path.Combine(_paths.RootDirectory, "Updates");
            // If leftover staged files cannot be recovered, the method sets the status and returns
            // before any download starts.
            if (!UpdateStagingJournal.RecoverOwnedFiles(updateBaseDirectory))
            {
                _updateCleanupFailed = true;
                UpdateCatalogStatus = SR.Get("Vm.Updates.UnreclaimableStaging");
                return;
            }
            var binding = await FeedbackBinding(cancellationToken);
            using var identity = await new WindowsDeviceIdentityStore(_paths.RootDirectory)
                .LoadAsync(cancellationToken);
            // The stored device identity must carry the same key hash as the feedback binding; a
            // mismatch throws, and the catch sets the incomplete status.
            if (identity.DeviceKeyHash != binding.DeviceKeyHash)
            { throw new DomainValidationException("UPDATE_ACCOUNT_CHANGED"); }
            await using var package = await ((IControlledUpdateDownloadTransport)_activation.Client)
                .DownloadUpdateAsync(
                    identity, binding.GrantId, ClientVersion, catalog.Offer,
                    cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The download awaited network work, so confirmation, generation and binding are
            // checked again; returning here leaves nothing staged for the finally to dispose.
            if (!UpdateDownloadConfirmed
                || generation != _updateCatalogGeneration
                || (await FeedbackBinding(cancellationToken)) != binding)
            { return; }

            // Reject every symlink/junction component before creating
            // or publishing below it.
            for (var checkedPath = updateBaseDirectory;
                 checkedPath is not null;
                 checkedPath = Path.GetDirectoryName(checkedPath))
            {
                // Components that do not exist yet are skipped, since CreateDirectory makes them
                // below. The walk ends when GetDirectoryName returns null at the root.
                if ((File.Exists(checkedPath) || Directory.Exists(checkedPath))
                    && (File.GetAttributes(checkedPath)
                        & FileAttributes.ReparsePoint) != 0)
                {
                    throw new DomainValidationException(
                        "UPDATE_STAGING_PATH_INVALID");
                }
            }
            Directory.CreateDirectory(updateBaseDirectory);
            staged = await StagedUpdatePackage.CreateAsync(
                updateBaseDirectory, package, catalog.Offer, cancellationToken);
            // Both the publisher verifier and the identity verifier must finish without throwing
            // before the package can be kept. A throw reaches the catch and then the finally,
            // which disposes the staged package.
            await Task.Run(() => WindowsUpdatePublisherVerifier.VerifyAsync(
                staged,
                _activation!.UpdateSignerThumbprint!,
                cancellationToken), cancellationToken);
            await Task.Run(() => WindowsUpdatePackageIdentityVerifier.VerifyAsync(
                staged,
                cancellationToken), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // This is the last gate before publication; expiry is checked again because
            // verification may have taken long enough for the offer to lapse.
            if (!UpdateDownloadConfirmed
                || generation != _updateCatalogGeneration
                || catalog.ExpiresAtUtc <= DateTimeOffset.UtcNow
                || (await FeedbackBinding(cancellationToken)) != binding)
            { return; }
            // Ownership moves to `_preparedUpdate`, and clearing the local stops the finally from
            // disposing the package now held in the field.
            _preparedUpdate = staged;
            staged = null;
            UpdateCatalogStatus = SR.Format(
                "Vm.Updates.DownloadVerified", catalog.Offer.Version);
        }
        catch
        {
            // The status is only touched when the generation is unchanged, so a newer catalog's
            // status is not overwritten.
            if (generation == _updateCatalogGeneration)
            { UpdateCatalogStatus = SR.Get("Vm.Updates.DownloadIncomplete"); }
            throw;
        }
        finally
        {
            // The nested finally resets the flags and notifies even if disposal throws.
            try { DisposeUpdatePackage(staged); }
            finally
            {
                _updatePreparationActive = false;
                UpdateDownloadConfirmed = false;
                NotifyUpdatePreparation();
            }
        }
    }

    /// <summary>
    /// Groups jobs by paper size and tray, with each printer counted once per job, ignoring case.
    /// Example with 3 selected printers: candidate counts {2,2,2} give AllLimited (2 of 3), {1,3}
    /// gives SomeLimited (1 of 3), and any 0 gives NoCandidate.
    /// </summary>
    private static string ConfirmPaperAssignmentText(
        IEnumerable<PrintChildJob> jobs, int selectedPrinterCount)
        => string.Join(
            Environment.NewLine + Environment.NewLine,
            jobs.GroupBy(job => (RequiredPaperSize: job.Settings.PaperSize, RequiredTray: job.Settings.PaperSource))
                .Select(group =>
                {
                    var candidateCounts = group
                        .Select(job => job.CandidatePrinterIds.Distinct(
                            StringComparer.OrdinalIgnoreCase).Count())
                        .ToArray();
                    var minimum = candidateCounts.Min();
                    var maximum = candidateCounts.Max();
                    var line = SR.Format("Vm.Main.ConfirmPaperLine",
                        group.Key.RequiredPaperSize,
                        group.Key.RequiredTray,
                        group.Sum(job => job.EstimatedSheets));
                    if (minimum == 0)
                        return line + SR.Get("Vm.Main.ConfirmPaperNoCandidate");
                    if (minimum == maximum && minimum < selectedPrinterCount)
                        return line + SR.Format(
                            "Vm.Main.ConfirmPaperAllLimited",
                            minimum, selectedPrinterCount);
                    return minimum < selectedPrinterCount
                        ? line + SR.Format(
                            "Vm.Main.ConfirmPaperSomeLimited", minimum,
                            selectedPrinterCount)
                        : line;
                }));

    /// <summary>
    /// A per-job callback adds that job's remaining impressions to the completed total. A
    /// batch-level callback replaces both totals from the message.
    /// </summary>
    private void OnProgressChanged(ExecutionProgress progress)
    {
        var overallChanged = false;
        bool textChanged;
        lock (_progressSync)
        {
            // Callbacks from an earlier batch are ignored.
            if (_currentBatchId != progress.BatchId) return;
            if (progress.ChildJobId is { } jobId)
            {
                // Remove lets each job settle only once, so repeated Completed callbacks or
                // unknown job ids leave the totals unchanged.
                if (progress.ChildStatus == ChildJobStatus.CompletedReported &&
                    _remainingJobImpressions.Remove(jobId, out var remaining))
                {
                    _completedImpressions += remaining;
                    var settled = CalculateBatchPercent(_completedImpressions, _scheduledImpressions);
                    overallChanged = !_overallPercent.Equals(settled);
                    if (overallChanged) _overallPercent = settled;
                }
            }
            else
            {
                _completedImpressions = progress.CompletedImpressions;
                _scheduledImpressions = progress.TotalImpressions;
                var value = CalculateBatchPercent(
                    progress.CompletedImpressions, progress.TotalImpressions);
                overallChanged = !_overallPercent.Equals(value);
                if (overallChanged) _overallPercent = value;
            }
            textChanged = !string.Equals(_progressText, progress.Message, StringComparison.Ordinal);
            if (textChanged) _progressText = progress.Message;
        }
        // The events fire after the lock is released, so handlers never run while `_progressSync`
        // is held.
        if (overallChanged) OnPropertyChanged(nameof(OverallPercent));
        if (textChanged) OnPropertyChanged(nameof(ProgressText));
    }
}
