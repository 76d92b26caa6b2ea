/*
 * Filters pickup segments by printer, opens the current batch, backs up and inspects the local
 * print database, and keeps a signed printer-model catalog current through manual or daily
 * automatic checks. Backup and inspection share one gate: both need an idle SQLite store, and both
 * run through a tracked wrapper that publishes the running job in _activePrintBackupTask. Model
 * updates pass through UpdatePrinterModelsAsync: download, verify, then either install at once or
 * park the result in _pendingPrinterModelUpdate for a later check to install. The commands stay
 * null until InitializePrintBackup and InitializePrinterModelCommands have run. The check time,
 * the automatic flag and the last status persist in a small JSON preferences file.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using Clipboard = System.Windows.Clipboard;
using HttpRequestException = System.Net.Http.HttpRequestException;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the filter list from AssemblyChoices and keeps the previous choice by value. For
    /// example, printers "A", "a", null and "B" give All printers (null), "A", "B" and the pending
    /// entry; a previous filter of "b" then reselects "B".
    /// </summary>
    private void RefreshPickupFilters()
    {
        // Clears the selection before the list changes, so no segment from the old filter stays
        // selected.
        SelectedPickupSegment = null;
        string? previous = PickupPrinterFilter?.Value;
        List<Choice<string>> groups = [
            new Choice<string>(SR.Get("Vm.Pickup.AllPrinters"), null)
        ];
        groups.AddRange(AssemblyChoices.Select(choice => choice.PickupPrinter)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .Select(printer => new Choice<string>(printer, printer)));
        // Rows whose printer is still unknown get their own entry. Its value is empty rather than
        // null, so it stays distinct from the all-printers entry.
        if (AssemblyChoices.Any(choice => choice.PickupPrinter is null))
        {
            groups.Add(new(SR.Get("Vm.Assembly.DevicePendingCheck"), ""));
        }
        _pickupPrinters = groups;
        OnPropertyChanged(nameof(PickupPrinters));
        // A previous value of null matches the all-printers entry. A printer that has disappeared
        // also falls back to groups[0].
        PickupPrinterFilter = groups.FirstOrDefault(option =>
            string.Equals(option.Value, previous, StringComparison.OrdinalIgnoreCase)) ?? groups[0];
        // Raised last, so the visible segments are evaluated against the filter just restored.
        OnPropertyChanged(nameof(VisiblePickupSegments));
    }

    /// <summary>
    /// Without a current batch this throws a validation error instead of switching view. Otherwise
    /// the batch queue is reloaded before the tab changes and the guidance refreshes.
    /// </summary>
    private async Task OpenCurrentAssemblyAsync()
    {
        if (_currentBatchId is not Guid batchId)
        {
            throw new DomainValidationException(SR.Get("Vm.Pickup.SelectBatchFirst"));
        }
        await RefreshQueueAsync(batchId);
        SelectedTabIndex = 4;
        await RefreshAssemblyGuidanceAsync();
    }

    public string? PrintBackupInspectionStatus
    {
        get => _printBackupInspectionStatus;
        private set => SetProperty(ref _printBackupInspectionStatus, value);
    }

    public string? PrintBackupInspectionPath
    {
        get => _printBackupInspectionPath;
        private set => SetProperty(ref _printBackupInspectionPath, value);
    }

    public ICommand InspectPrintBackupCommand { get; private set; } = null!;

    public string? PrintBackupStatus
    {
        get => _printBackupStatus;
        private set => SetProperty(ref _printBackupStatus, value);
    }

    public string? PrintBackupFilePath
    {
        get => _printBackupFilePath;
        private set => SetProperty(ref _printBackupFilePath, value);
    }

    /// <summary>
    /// True only for an idle SqlitePrintStore. The cast in BackupPrintRecordsAsync depends on this
    /// check.
    /// </summary>
    public bool CanBackupPrintRecords =>
        !IsBusy && _store is SqlitePrintStore;

    public ICommand BackupPrintRecordsCommand { get; private set; } = null!;

    /// <summary>
    /// CanBackupPrintRecords is computed and never raises its own change. The handler below
    /// re-raises it, and both commands' CanExecute, whenever IsBusy changes.
    /// </summary>
    private void InitializePrintBackup()
    {
        BackupPrintRecordsCommand = new AsyncRelayCommand(
            BackupPrintRecordsAsync, () => CanBackupPrintRecords);
        InspectPrintBackupCommand = new AsyncRelayCommand(
            InspectPrintBackupAsync, () => CanBackupPrintRecords);
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(IsBusy)) return;
            OnPropertyChanged(nameof(CanBackupPrintRecords));
            (BackupPrintRecordsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (InspectPrintBackupCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        };
    }

    /// <summary>
    /// Lets the user pick a backup file and makes an inspection copy under Backups/Inspection, then
    /// reports its record counts. Any exception ends in the failed status with an empty path.
    /// Cancelling the picker leaves the earlier status untouched.
    /// </summary>
    private async Task InspectPrintBackupAsync()
    {
        if (!CanBackupPrintRecords)
        {
            return;
        }

        await RunTrackedPrintBackupAsync(async () =>
        {
            try
            {
                string? selected = _dialogs.PickPrintBackupFile();
                if (string.IsNullOrEmpty(selected))
                {
                    return;
                }
                // Clears the path before work starts, so a path from an earlier inspection is not
                // shown beside the new status.
                PrintBackupInspectionPath = "";
                PrintBackupInspectionStatus = SR.Get("Vm.Backup.Inspecting");
                string root = Path.Combine(_paths.RootDirectory, "Backups", "Inspection");
                // Walks from the target folder up through every parent to the volume root. An
                // existing folder that is a reparse point raises an IOException, which the catch
                // below turns into the failed status. Folders that do not exist yet are skipped.
                for (DirectoryInfo? comparison = new(root); comparison is not null;
                    comparison = comparison.Parent)
                {
                    if (comparison.Exists &&
                        (comparison.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new IOException("PRINT_BACKUP_DIRECTORY_INVALID");
                    }
                }
                // Runs only after the walk has passed.
                Directory.CreateDirectory(root);
                // Task.Run keeps the copy and its checks off the UI thread and unwraps the task
                // returned by the async call.
                PrintBackupInspection result = await Task.Run(() =>
                    PrintDatabaseBackup.CreateInspectionCopyAsync(selected, root));
                PrintBackupInspectionPath = result.FilePath;
                PrintBackupInspectionStatus = SR.Format("Vm.Backup.InspectPassed", result.Batches, result.Sources,
                    result.ChildJobs, result.Attempts, result.Events);
            }
            catch
            {
                PrintBackupInspectionPath = "";
                PrintBackupInspectionStatus = SR.Get("Vm.Backup.InspectFailed");
            }
        });
    }

    /// <summary>
    /// Creates a database backup under Backups/PrintDatabase. The path is cleared and the Creating
    /// status set before the try, so any failure replaces that status and leaves the path empty.
    /// </summary>
    private async Task BackupPrintRecordsAsync()
    {
        if (!CanBackupPrintRecords)
        {
            return;
        }

        await RunTrackedPrintBackupAsync(async () =>
        {
            PrintBackupFilePath = "";
            PrintBackupStatus = SR.Get("Vm.Backup.Creating");
            try
            {
                string root = Path.Combine(_paths.RootDirectory, "Backups", "PrintDatabase");
                for (DirectoryInfo? comparison = new(root); comparison is not null;
                    comparison = comparison.Parent)
                {
                    if (comparison.Exists &&
                        (comparison.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new IOException("PRINT_BACKUP_DIRECTORY_INVALID");
                    }
                }
                Directory.CreateDirectory(root);
                // The cast holds because CanBackupPrintRecords was checked on entry.
                PrintDatabaseBackup result = await Task.Run(() =>
                    ((SqlitePrintStore)_store).CreateBackupAsync(root));
                PrintBackupFilePath = result.FilePath;
                PrintBackupStatus = SR.Get("Vm.Backup.Created");
            }
            catch
            {
                PrintBackupStatus = SR.Get("Vm.Backup.CreateFailed");
            }
        });
    }

    /// <summary>
    /// Skips the action entirely when UI admission is sealed or another operation is busy.
    /// Otherwise _activePrintBackupTask holds a task that completes only after the action ends,
    /// whether it succeeded or threw.
    /// </summary>
    private async Task RunTrackedPrintBackupAsync(Func<Task> action)
    {
        if (UiAdmissionSealed || IsBusy)
        {
            return;
        }
        // RunContinuationsAsynchronously stops code awaiting this task from running inline inside
        // TrySetResult in the finally block.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _activePrintBackupTask = completion.Task;
        try
        {
            await RunAsync(action);
        }
        finally
        {
            completion.TrySetResult();
            // Clears the field only if it still points at this call's task, so a newer tracked run
            // is not erased.
            if (ReferenceEquals(_activePrintBackupTask, completion.Task))
            {
                _activePrintBackupTask = null;
            }
        }
    }

    /// <summary>
    /// Used by both downloads. The key below verifies both the local catalog file and downloaded
    /// packages.
    /// </summary>
    internal HttpClient? PrinterModelUpdateClient { get; set; }
    internal string PrinterModelVerificationKey { get; set; } =
        PrinterModelCatalog.PublicKeyPem;

    private string PrinterModelPath => Path.Combine(DataDirectory, "printer-models.signed.json");
    private string PrinterModelPreferencesPath =>
        Path.Combine(DataDirectory, "printer-model-update.json");

    public ICommand UpdatePrinterModelsCommand { get; private set; } = null!;
    public ICommand CopyPrinterModelDetailsCommand { get; private set; } = null!;
    public string PrinterModelVersion =>
        SR.Format("Vm.Models.VersionLabel", _printerModels.Version);
    /// <summary>
    /// The time is stored in UTC, because the check sets it from UtcNow, and is shown here in local
    /// time.
    /// </summary>
    public string PrinterModelLastCheck => _lastPrinterModelCheck is DateTimeOffset timestamp
        ? SR.Format("Vm.Models.LastCheckLabel", timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))
        : SR.Get("Vm.Models.NeverChecked");
    public string? PrinterModelUpdateStatus
    {
        get => _printerModelUpdateStatus;
        private set => SetProperty(ref _printerModelUpdateStatus, value);
    }

    /// <summary>
    /// The preference is saved before the field changes. If the save fails, the old value stays,
    /// and the change notification makes the bound control re-read it. Turning the option on may
    /// start a check right away. Turning it off returns at once, because the check requires the
    /// flag.
    /// </summary>
    public bool AutoUpdatePrinterModels
    {
        get => _autoUpdatePrinterModels;
        set
        {
            if (!CanEditDraft || value == _autoUpdatePrinterModels) return;
            try
            {
                SaveModelPreferences(value);
                SetProperty(ref _autoUpdatePrinterModels, value);
                CheckForModelUpdatesIfDue();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                OnPropertyChanged(nameof(AutoUpdatePrinterModels));
                PrinterModelUpdateStatus = SR.Get("Vm.Models.SaveAutoUpdateFailed");
            }
        }
    }

    /// <summary>
    /// True in Windows printers mode when more than one printer is selected and at least one lacks
    /// a physical endpoint.
    /// </summary>
    public bool NeedsDistinctPrinterReview =>
        SelectedMode.Value == OperatorMode.WindowsPrinters &&
        SelectedArrayRows() is { Length: > 1 } selected &&
        selected.Any(row => row.Profile.PhysicalEndpoint is null);
    /// <summary>
    /// Needs at least two selected rows that share one known technology and name at least two
    /// different models. For example, two same-technology rows named "X100" and "x100" count as one
    /// model, so this is false. "X100" and "X200" make it true. Rows of differing or unknown
    /// technology make it false.
    /// </summary>
    public bool NeedsMixedModelConfirmation
    {
        get
        {
            if (SelectedMode.Value != OperatorMode.WindowsPrinters) return false;
            PrinterItemViewModel[] selected = SelectedArrayRows();
            if (selected.Length < 2) return false;
            PrinterTechnology[] technologies = [
                ..selected.Select(ResolveRowTechnology)
            ];
            if (technologies.Contains(PrinterTechnology.Unknown) ||
                technologies.Distinct().Count() != 1)
            {
                return false;
            }
            return selected.Select(ResolveModelIdentity)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .Count() > 1;
        }
    }
    public bool HasUnidentifiedPrinterSelection => SelectedArrayRows().Any(row => row.NeedsModelReview);
    public bool DistinctPrintersConfirmed
    {
        get => _distinctPrintersConfirmed;
        // The preview is marked dirty only when editing is allowed and the value actually changed.
        set { if (CanEditDraft && SetProperty(ref _distinctPrintersConfirmed, value)) MarkPreviewDirty(); }
    }
    public bool MixedModelConfirmed
    {
        get => _mixedModelConfirmed;
        set { if (CanEditDraft && SetProperty(ref _mixedModelConfirmed, value)) MarkPreviewDirty(); }
    }
    /// <summary>
    /// Empty unless the preview is current and spans more than one printer. For example, three
    /// selected printers whose jobs are planned onto only two give the counts 2 and 3.
    /// </summary>
    public string ArrayPreviewSummary => PreviewCurrent && _preview is { SelectedPrinters.Count: > 1 }
        ? SR.Format("Vm.Models.PlannedDistribution",
            PreviewJobs.Select(row => row.PlannedPrinter).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            _preview.SelectedPrinters.Count)
        : "";

    private void InitializePrinterModelCommands()
    {
        // Disabled while a check runs. UpdatePrinterModelsAsync re-raises CanExecute when it sets
        // and clears _checkingPrinterModels.
        UpdatePrinterModelsCommand = new AsyncRelayCommand(
            () => RunAsync(() => UpdatePrinterModelsAsync(true)),
            () => CanEditDraft && !_simulationOnly && !_checkingPrinterModels);
        CopyPrinterModelDetailsCommand = new RelayCommand(() =>
        {
            // One line per selected row that needs model review. When no row needs review the text
            // is empty, and nothing is copied or reported.
            IEnumerable<string> rows = SelectedArrayRows()
                .Where(row => row.NeedsModelReview)
                .Select(row => SR.Format("Vm.Models.ReportLine",
                    row.ModelChoice?.Label ?? SR.Get("Vm.Models.PendingCheckShort"),
                    row.Driver));
            string text = string.Join(Environment.NewLine, rows);
            if (text.Length > 0)
            {
                try
                {
                    Clipboard.SetText(text);
                    StatusMessage = SR.Get("Vm.Models.CopiedReport");
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    StatusMessage = SR.Get("Vm.Models.ClipboardBusy");
                }
            }
        });
    }

    /// <summary>
    /// The catalog and the preferences load in separate try blocks, so a bad catalog file does not
    /// stop the preferences from loading.
    /// </summary>
    private void LoadPrinterModelSettings()
    {
        try
        {
            if (File.Exists(PrinterModelPath))
            {
                // Files larger than 1 MiB (1,048,576 bytes) are rejected before reading.
                if (new FileInfo(PrinterModelPath).Length > PrinterModelCatalog.MaximumBytes)
                    throw new InvalidDataException(SR.Get("App.Catalog.FileTooLarge"));
                // A local file has no index to check against, so only the key is used. It replaces
                // the catalog in memory only when newer, so an older file never downgrades it.
                PrinterModelCatalog catalog = PrinterModelCatalog.Verify(
                    File.ReadAllBytes(PrinterModelPath), null, PrinterModelVerificationKey);
                if (catalog.Version > _printerModels.Version)
                    _printerModels = catalog;
            }
        }
        catch (Exception catalogError) when (IsModelUpdateError(catalogError))
        {
            PrinterModelUpdateStatus = SR.Get("Vm.Models.LocalCatalogFallback");
        }
        try
        {
            if (!File.Exists(PrinterModelPreferencesPath)) return;
            // Oversized preference files are skipped silently.
            if (new FileInfo(PrinterModelPreferencesPath).Length > 4096) return;
            PrinterModelPreferences? preferences = JsonSerializer.Deserialize<PrinterModelPreferences>(
                File.ReadAllBytes(PrinterModelPreferencesPath));
            // A null or partial preferences object leaves automatic updates off.
            _autoUpdatePrinterModels = preferences?.Automatic == true;
            _lastPrinterModelCheck = preferences?.LastCheck;
            // The saved status is restored only while the status is still the not-checked text. It
            // must also be 1 to 128 characters. This keeps the local-catalog fallback message from
            // being overwritten.
            if (_printerModelUpdateStatus == SR.Get("Vm.Models.NotCheckedYet") &&
                preferences?.Status is { Length: > 0 and <= 128 } status)
            {
                PrinterModelUpdateStatus = status;
            }
        }
        catch (Exception error) when (IsModelUpdateError(error))
        {
            return;
        }
        finally
        {
            // Runs even on the early returns, so bindings always see the loaded values.
            OnPropertyChanged(nameof(AutoUpdatePrinterModels));
            OnPropertyChanged(nameof(PrinterModelVersion));
            OnPropertyChanged(nameof(PrinterModelLastCheck));
        }
    }

    /// <summary>
    /// Runs only on the UI thread of a running application. The hourly timer just asks
    /// CheckForModelUpdatesIfDue, which enforces the daily interval itself. The timer stops when
    /// the application exits.
    /// </summary>
    private void StartPrinterModelUpdates()
    {
        if (_simulationOnly ||
            System.Windows.Application.Current is not { } application ||
            !application.Dispatcher.CheckAccess()) return;
        DispatcherTimer timer = new() { Interval = TimeSpan.FromHours(1) };
        timer.Tick += (_, _) => CheckForModelUpdatesIfDue();
        application.Exit += (_, _) => timer.Stop();
        timer.Start();
        CheckForModelUpdatesIfDue();
    }

    /// <summary>
    /// Guards come first. A pending update is then installed before any new download, without
    /// regard to timing. Otherwise a check runs only if the last one was at least a day ago: 23
    /// hours since the last check means skip, 25 hours means check.
    /// </summary>
    internal Task CheckForModelUpdatesIfDue()
    {
        if (_simulationOnly || !AutoUpdatePrinterModels ||
            !CanEditDraft || _checkingPrinterModels)
        {
            return Task.CompletedTask;
        }
        if (_pendingPrinterModelUpdate is not null)
        {
            return RunAsync(InstallPendingPrinterModelsAsync);
        }
        if (_lastPrinterModelCheck is DateTimeOffset lastCheck &&
            DateTimeOffset.UtcNow - lastCheck < TimeSpan.FromDays(1))
        {
            return Task.CompletedTask;
        }
        return RunConcurrentUiAsync(() => UpdatePrinterModelsAsync(false));
    }

    private async Task UpdatePrinterModelsAsync(bool manual)
    {
        _checkingPrinterModels = true;
        (UpdatePrinterModelsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        // Recorded before the download, so even a failed check counts as the last check. The next
        // automatic attempt then waits another day.
        _lastPrinterModelCheck = DateTimeOffset.UtcNow;
        OnPropertyChanged(nameof(PrinterModelLastCheck));
        PrinterModelUpdateStatus = SR.Get("Vm.Models.CheckingCatalog");
        try
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            byte[] indexBytes = await PrinterModelCatalog.DownloadAsync(
                PrinterModelUpdateClient, "latest.json", timeout.Token);
            PrinterModelCatalog.Index index = PrinterModelCatalog.ReadIndex(indexBytes);
            if (index.Version == _printerModels.Version)
            {
                PrinterModelUpdateStatus = SR.Get("Vm.Models.UpToDate");
                return;
            }
            // A remote version older than the one installed is treated as an error and reported as
            // a failed download or verification.
            if (index.Version < _printerModels.Version)
            {
                throw new InvalidDataException(SR.Get("Vm.Models.RemoteOlder"));
            }
            byte[] package = await PrinterModelCatalog.DownloadAsync(
                PrinterModelUpdateClient, $"catalog-{index.Version}.json", timeout.Token);
            // Verification checks the package against both the index and the key before anything
            // is stored.
            PrinterModelCatalog catalog = PrinterModelCatalog.Verify(
                package, index, PrinterModelVerificationKey);
            // && binds tighter than ||. Sealed admission always stops the install, while only a
            // manual check asks for confirmation.
            if (UiAdmissionSealed || manual && !_dialogs.Confirm(SR.Get("Vm.Models.ConfirmUpdateTitle"),
                SR.Format("Vm.Models.ConfirmUpdateBody", catalog.Version)))
            {
                PrinterModelUpdateStatus = SR.Get("Vm.Models.UpdateNotInstalled");
                return;
            }
            _pendingPrinterModelUpdate = (catalog, package);
            // A manual check already runs inside RunAsync from the command, so it installs
            // directly. An automatic check installs only if the option is still on and editing is
            // allowed. Otherwise the update stays pending for the next check.
            if (manual)
            {
                await InstallPendingPrinterModelsAsync();
            }
            else if (AutoUpdatePrinterModels && CanEditDraft)
            {
                await RunAsync(InstallPendingPrinterModelsAsync);
            }
            else
            {
                PrinterModelUpdateStatus = SR.Format("Vm.Models.DeferredUpdate", catalog.Version);
            }
        }
        catch (Exception error) when (IsModelUpdateError(error))
        {
            // A 404 response means no update was published. Every other expected error means the
            // download or verification failed.
            PrinterModelUpdateStatus = error is HttpRequestException
            {
                StatusCode: System.Net.HttpStatusCode.NotFound
            } ? SR.Get("Vm.Models.NoOnlineUpdate") : SR.Get("Vm.Models.DownloadOrVerifyFailed");
        }
        finally
        {
            _checkingPrinterModels = false;
            (UpdatePrinterModelsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            // Persists the check time and final status. A failed save is ignored so it cannot mask
            // the check's own result.
            try { SaveModelPreferences(AutoUpdatePrinterModels); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private async Task InstallPendingPrinterModelsAsync()
    {
        // The package bytes are written first. The pending update is cleared and the catalog
        // swapped only after that write succeeds, so a failed write keeps the update pending for a
        // retry.
        if (UiAdmissionSealed ||
            _pendingPrinterModelUpdate is not var (catalog, package)) return;
        try { WriteModelFile(PrinterModelPath, package); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            PrinterModelUpdateStatus = SR.Get("Vm.Models.SaveNewCatalogFailed");
            return;
        }
        _pendingPrinterModelUpdate = null;
        _printerModels = catalog;
        OnPropertyChanged(nameof(PrinterModelVersion));
        // In Windows printers mode, printers are reloaded with discovery after the new catalog
        // takes effect.
        if (SelectedMode.Value == OperatorMode.WindowsPrinters)
        {
            await LoadPrintersAsync(discover: true);
        }
        PrinterModelUpdateStatus = SR.Format("Vm.Models.UpdatedToVersion", catalog.Version);
    }


    /// <summary>
    /// The failures that model loading and updating expect and report as status. Any other
    /// exception propagates.
    /// </summary>
    private static bool IsModelUpdateError(Exception error) => error is IOException or
        UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or
        System.Security.Cryptography.CryptographicException or HttpRequestException or OperationCanceledException;
    private void SaveModelPreferences(bool automatic)
    {
        WriteModelFile(PrinterModelPreferencesPath, JsonSerializer.SerializeToUtf8Bytes(
            new PrinterModelPreferences(automatic, _lastPrinterModelCheck, PrinterModelUpdateStatus)));
    }
    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, then moves it over the target.
    /// The target is only ever replaced whole. The finally block removes the temporary file if the
    /// write or the move failed.
    /// </summary>
    private static void WriteModelFile(string path, byte[] bytes)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Returns a snapshot array, so callers can enumerate it more than once.
    /// </summary>
    private PrinterItemViewModel[] SelectedArrayRows() => Printers.Where(row => row.IsSelected).ToArray();
}
