/*
 * Starts the application in one of several modes chosen by the first command-line argument.
 * Offline commands each run to completion, show their result in a message box and shut down with
 * the command's exit code. All other launches go through one guarded path: it runs the office
 * worker, opens the cleanup-recovery window, or builds the store, view model and main window and
 * then initializes them. A smoke test lays the window out without showing it and writes a JSON
 * result file. OnExit tears down the hooks, the activation and the instance lease in a fixed
 * order, recording each stage when visible-acceptance evidence is enabled.
 */
using PrintSplitter.App.ViewModels;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Application;
using PrintSplitter.Infrastructure;
using PrintSplitter.Rendering;
using PrintSplitter.WindowsPrinting;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PrintSplitter.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Taken on the root directory before the store is opened and released near the end of OnExit.
    /// Never taken in the cleanup-recovery or office-worker modes.
    /// </summary>
    private SingleInstanceLease? _instanceLease;
    /// <summary>
    /// Stays null until construction succeeds, so the diagnostic hook lambdas use ?. and drop
    /// errors raised before then.
    /// </summary>
    private MainViewModel? _viewModel;
    private MainWindow? _productWindow;
    private Services.DiagnosticExceptionHooks? _diagnosticHooks;
    /// <summary>
    /// Created only when the launch profile asks for visible acceptance; its presence switches
    /// OnExit to the staged exit path.
    /// </summary>
    private Services.VisibleAppLifecycleEvidence? _visibleLifecycle;

    /// <summary>
    /// The offline branches return before the rendering policy, the diagnostic hooks and the
    /// try/catch below are set up, so their failures never reach that catch.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Runs first so that offline command messages are localized too. The normal path may
        // switch the culture again from the database directory.
        AppLocalization.InitializeFromSystem();
        // Each offline branch calls base.OnStartup, awaits the command with a default cancellation
        // token and passes the result's ExitCode to Shutdown.
        if (e.Args.Length >= 1 && e.Args[0] == "--offline-backup")
        {
            base.OnStartup(e);
            var result = await OfflineBackupCommand.RunAsync(e.Args, default, WindowsPrivateBackupDirectory.Validate);
            ShowOfflineResult(result.ExitCode,
                result.ExitCode == 0
                    ? SR.Format("App.OfflineBackup.Success", result.BackupDirectory)
                    : SR.Format("App.OfflineBackup.Failed", result.Status),
                SR.Get("App.OfflineBackup.Title"));
            Shutdown(result.ExitCode);
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--offline-inspect")
        {
            base.OnStartup(e);
            var result = await OfflineInspectionCommand.RunAsync(e.Args, default,
                InspectProtectedDataAsync, WindowsPrivateBackupDirectory.Validate);
            ShowOfflineResult(result.ExitCode,
                result.ExitCode == 0
                    ? SR.Format("App.OfflineInspect.Success", result.ResultDirectory)
                    : SR.Format("App.OfflineInspect.Failed", result.Status),
                SR.Get("App.OfflineInspect.Title"));
            Shutdown(result.ExitCode);
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--offline-recovery-inspect")
        {
            base.OnStartup(e);
            var result = await OfflineRecoveryInspectionCommand.RunAsync(e.Args, default,
                InspectProtectedDataAsync, WindowsPrivateBackupDirectory.Validate);
            ShowOfflineResult(result.ExitCode,
                result.ExitCode == 0
                    ? SR.Format("App.RecoveryInspect.Success", result.ReportPath)
                    : SR.Format("App.RecoveryInspect.Failed", result.Status),
                SR.Get("App.RecoveryInspect.Title"));
            Shutdown(result.ExitCode);
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--offline-recovery-cancel")
        {
            base.OnStartup(e);
            var result = await OfflineRecoveryCancellationCommand.RunAsync(e.Args, default,
                WindowsPrivateBackupDirectory.Validate);
            ShowOfflineResult(result.ExitCode,
                result.ExitCode == 0
                    ? SR.Format("App.RecoveryCancel.Success", result.ArchivePath)
                    : SR.Format("App.RecoveryCancel.Failed", result.Status),
                SR.Get("App.RecoveryCancel.Title"));
            Shutdown(result.ExitCode);
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--offline-recovery-rollback")
        {
            base.OnStartup(e);
            // Rollback, commit and stage take a confirmation callback that shows a Yes/No prompt
            // before changes are made.
            var result = await OfflineRecoveryRollbackCommand.RunAsync(e.Args,
                WindowsPrivateBackupDirectory.Validate, ConfirmRollbackAsync, default);
            ShowOfflineResult(result.ExitCode,
                result.ExitCode == 0
                    ? SR.Format("App.RecoveryRollback.Success", result.ArchiveDirectory)
                    : result.ExitCode == 3
                        ? SR.Get("App.RecoveryRollback.Cancelled")
                        : SR.Format("App.RecoveryRollback.Failed", result.Status),
                SR.Get("App.RecoveryRollback.Title"));
            Shutdown(result.ExitCode);
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--offline-recovery-commit")
        {
            base.OnStartup(e);
            var result = await OfflineRecoveryCommitCommand.RunAsync(e.Args,
                WindowsPrivateBackupDirectory.Validate, InspectProtectedDataAsync, ConfirmCommitAsync, default);
            ShowOfflineResult(result.ExitCode,
                result.ExitCode == 0
                    ? SR.Format("App.RecoveryCommit.Success", result.ArchiveDirectory)
                    : result.ExitCode == 3
                        ? SR.Get("App.RecoveryCommit.Cancelled")
                        : SR.Format("App.RecoveryCommit.Failed", result.Status),
                SR.Get("App.RecoveryCommit.Title"));
            Shutdown(result.ExitCode);
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--offline-recovery-stage")
        {
            base.OnStartup(e);
            var result = await OfflineRecoveryStageCommand.RunAsync(e.Args,
                WindowsPrivateBackupDirectory.Validate, InspectProtectedDataAsync, ConfirmStageAsync, default);
            ShowOfflineResult(result.ExitCode,
                result.ExitCode == 0
                    ? SR.Format("App.RecoveryStage.Success", result.OperationId, result.StageDirectory)
                    : result.ExitCode == 3
                        ? SR.Get("App.RecoveryStage.Cancelled")
                        : SR.Format("App.RecoveryStage.Failed", result.Status),
                SR.Get("App.RecoveryStage.Title"));
            Shutdown(result.ExitCode);
            return;
        }
        // Applied before base.OnStartup and only on the non-offline path, which includes the
        // office worker.
        RenderingCompatibility.ApplyProcessPolicy();
        base.OnStartup(e);
        // Fatal and unhandled-task errors caught by the hooks are forwarded to the view model once
        // it exists.
        _diagnosticHooks = new(Dispatcher,
            error => _viewModel?.RecordFatalDiagnostic(error),
            error => _viewModel?.RecordUnhandledTaskDiagnostic(error));
        try
        {
            // Worker mode needs exactly two arguments, the flag and one value; any other count
            // exits with code 2. It runs before the OS check.
            if (e.Args.Length >= 1 && e.Args[0] == "--office-worker")
            {
                Shutdown(e.Args.Length == 2
                    ? await OfficeWorkerHost.RunAsync(e.Args[1])
                    : 2);
                return;
            }
            // Requires a 64-bit process on Windows 10 build 19045 or later; otherwise the catch
            // below shows the message and exits with 1.
            if (!Environment.Is64BitProcess || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19045))
                throw new InvalidOperationException(SR.Get("App.Startup.OsRequirement"));
            // Matches only when the flag is the sole argument; ["--office-cleanup-recovery", "x"]
            // is passed to Parse unchanged.
            var officeCleanupRecovery = e.Args.AsSpan().SequenceEqual(
                ["--office-cleanup-recovery"]);
            // Recovery mode parses an empty argument list, so it resolves the default paths.
            var startupArgs = officeCleanupRecovery ? Array.Empty<string>() : e.Args;
            var launch = Services.ClientLaunchProfile.Parse(startupArgs);
            var paths = launch.Paths;
            // The culture stored beside the database replaces the system culture. The call is
            // skipped when GetDirectoryName returns null or empty, for example for a root path.
            var databaseDirectory = Path.GetDirectoryName(paths.DatabasePath);
            if (!string.IsNullOrEmpty(databaseDirectory))
                AppLocalization.InitializeFromDirectory(databaseDirectory);
            if (officeCleanupRecovery)
            {
                // Returns before the instance lease is taken, so this window can open while
                // another instance holds the lease.
                MainWindow = new OfficeCleanupRecoveryWindow(Path.Combine(
                    paths.RootDirectory, "Preparation"));
                MainWindow.Show();
                return;
            }
            _instanceLease = new(paths.RootDirectory);
            if (launch.VisibleAcceptance)
                _visibleLifecycle = new(launch);
            var store = new SqlitePrintStore(paths.DatabasePath);
            // Smoke tests skip the activation UI and the field-test configuration, leaving both
            // null.
            var activationUi = launch.SmokeTest
                ? null
                : Services.ActivationUiConfiguration.FromApprovedConfiguration();
            Services.FieldTestUiConfiguration? fieldTest = null;
            // Until the view model owns them, a failure disposes the field-test configuration and
            // the activation client here and rethrows to the outer catch.
            try
            {
                if (!launch.SmokeTest)
                {
                    fieldTest = await Services.FieldTestReleaseStartup
                        .FromApprovedConfigurationAsync(activationUi);
                }

                // The normalizer's worker runner starts this same executable, and that process
                // re-enters OnStartup through the --office-worker branch.
                _viewModel = new MainViewModel(
                    paths, store, new SourceArchive(paths),
                    new WindowsDocumentAnalyzer(), new XpsDocumentRenderer(),
                new Services.WpfDialogService(),
                    simulationOnly: launch.SimulationOnly,
                    normalizer: new OfficeDocumentNormalizer(
                        new OfficeEngineCatalog(),
                        new OfficeWorkerProcessRunner(Path.Combine(
                            AppContext.BaseDirectory, "PrintSplitter.App.exe"))),
                    officeCatalog: new OfficeEngineCatalog(), previews: new WindowsDocumentPreviewProvider(),
                    activationUi: activationUi, fieldTest: fieldTest, runDeferredWork: false);
            }
            catch
            {
                fieldTest?.Dispose();
                (activationUi?.Client as IDisposable)?.Dispose();
                throw;
            }
            _productWindow = new MainWindow { DataContext = _viewModel };
            // Close protection is off for smoke tests, so Shutdown(0) below closes the hidden
            // window.
            _productWindow.GracefulCloseProtectionEnabled = !launch.SmokeTest;
            _productWindow.ApplyLaunchProfile(launch);
            MainWindow = _productWindow;
            // The window is shown before InitializeAsync, so it is already visible while
            // initialization runs.
            if (!launch.SmokeTest)
                _productWindow.Show();
            await _viewModel.InitializeAsync();
            // Records the stage with the graceful-close flag, no exit code yet, and whether the
            // product window is still the main window.
            _visibleLifecycle?.Write("initialization-complete",
                _productWindow.GracefulCloseCompleted,
                null,
                MainWindow == _productWindow);
            if (launch.SmokeTest)
            {
                // Forces a full layout pass at 1280x860 without showing the window. The JSON then
                // records status "ok", the simulation flag and the assembly version, which is null
                // when unavailable.
                _productWindow.Measure(new Size(1280, 860));
                _productWindow.Arrange(new Rect(0, 0, 1280, 860));
                _productWindow.UpdateLayout();
                await File.WriteAllTextAsync(Path.Combine(paths.RootDirectory, "smoke-result.json"),
                    System.Text.Json.JsonSerializer.Serialize(new
                    {
                        status = "ok",
                        simulationOnly = launch.SimulationOnly,
                        version = typeof(App).Assembly.GetName().Version?.ToString()
                    }));
                Shutdown(0);
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, SR.Get("App.Startup.FailedTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            // Only the product window carries close protection; it is switched off here as in the
            // smoke test.
            if (MainWindow is MainWindow window)
                window.GracefulCloseProtectionEnabled = false;
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Gets the same four teardown steps as the plain path below as delegates, plus a callback
        // that records each stage with the exit code.
        var lifecycle = _visibleLifecycle;
        if (lifecycle != null)
        {
            Services.VisibleAppExitCompletion.Run(
                () => _diagnosticHooks?.Dispose(),
                () => { if (_productWindow is not { GracefulCloseCompleted: true }) _viewModel?.DisposeActivation(); },
                () => _instanceLease?.Dispose(),
                () => base.OnExit(e),
                stage => lifecycle.Write(stage, _productWindow?.GracefulCloseCompleted == true,
                    e.ApplicationExitCode, _productWindow != null && MainWindow == _productWindow));
            return;
        }
        _diagnosticHooks?.Dispose();
        // Activation is disposed only when the window does not report a completed graceful close.
        if (_productWindow is not { GracefulCloseCompleted: true })
            _viewModel?.DisposeActivation();
        // The lease is released after the activation, so it is still held while activation
        // teardown runs.
        _instanceLease?.Dispose();
        base.OnExit(e);
    }

    private static void ShowOfflineResult(int exitCode, string message, string title)
    {
        // Exit code 0 shows an information icon; any other code shows a warning icon.
        MessageBox.Show(message, title, MessageBoxButton.OK,
            exitCode == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Adapts the protected-data inspection to the callback shape the offline commands take,
    /// passing the cancellation token through.
    /// </summary>
    private static async Task InspectProtectedDataAsync(string payload, string currentRoot, CancellationToken ct)
    {
        await WindowsProtectedDataInspection.InspectAgainstCurrentAsync(payload, currentRoot, ct);
    }

    private static bool AskYesNo(string message, string title)
    {
        // No is the default button, so pressing Enter declines.
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private static Task<bool> ConfirmRollbackAsync(OfflineRecoveryChanges changes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Counts every entry that is not Unchanged; five entries with two unchanged give 3.
        var changed = changes.Entries.Count(entry => entry.Kind != RecoveryChangeKind.Unchanged);
        return Task.FromResult(AskYesNo(
            SR.Format("App.RecoveryRollback.Confirm", changes.OperationId, changed),
            SR.Get("App.RecoveryRollback.ConfirmTitle")));
    }

    private static Task<bool> ConfirmCommitAsync(OfflineRecoveryChanges changes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Counts Add, ArchiveThenReplace and ArchiveOnly separately; Unchanged entries and any
        // other kind appear in none of the three numbers.
        var added = changes.Entries.Count(entry => entry.Kind == RecoveryChangeKind.Add);
        var modified = changes.Entries.Count(entry => entry.Kind == RecoveryChangeKind.ArchiveThenReplace);
        var removed = changes.Entries.Count(entry => entry.Kind == RecoveryChangeKind.ArchiveOnly);
        return Task.FromResult(AskYesNo(
            SR.Format("App.RecoveryCommit.Confirm", changes.OperationId, added, modified, removed),
            SR.Get("App.RecoveryCommit.ConfirmTitle")));
    }

    /// <summary>
    /// The stage prompt is fixed text and receives no change list to summarize.
    /// </summary>
    private static Task<bool> ConfirmStageAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(AskYesNo(
            SR.Get("App.RecoveryStage.Confirm"),
            SR.Get("App.RecoveryStage.ConfirmTitle")));
    }
}
