/*
 * Applies a saved task template to the current print settings and the selected source, reorders
 * sources, and turns the chosen options back into a PrintSettings value. NotifyWizardState is the
 * single refresh point after a wizard change: it re-raises every derived wizard property and
 * re-queries each command's CanExecute. Small nested adapters let the automation interface read
 * license status, stored templates and printer model descriptions through this view model.
 * UiOperation and CloseAdmissionLease track operations by generation, and track which close
 * admission is current.
 */
using PrintSplitter.Application;
using PrintSplitter.Application.Mcp;
using PrintSplitter.App.Services;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.Rendering;
using PrintSplitter.WindowsPrinting;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Every template value is checked against the available option lists before any field is
    /// assigned, so a rejected template throws a DomainValidationException and leaves the current
    /// settings as they were. The work is synchronous, so a completed task is returned.
    /// </summary>
    private Task ApplyTaskTemplateAsync()
    {
        var template = SelectedTemplate ?? throw new DomainValidationException(SR.Get("Vm.Wizard.SelectTemplate"));
        var source = SelectedSource ?? throw new DomainValidationException(SR.Get("Vm.Wizard.SelectTargetFile"));
        if (!PaperOptions.Contains(template.Settings.PaperSize))
            throw new DomainValidationException(SR.Get("Vm.Wizard.TemplatePaperUnsupported"));
        // These Any checks ensure the Single lookups below find a matching option for orientation,
        // duplex, color and finishing.
        if (!OrientationOptions.Any(option => option.Value == template.Settings.Orientation) ||
            !DuplexOptions.Any(option => option.Value == template.Settings.Duplex) ||
            !ColorOptions.Any(option => option.Value == template.Settings.Color) ||
            !FinishingOptions.Any(option => option.Value == template.Settings.Finishing))
            throw new DomainValidationException(SR.Get("Vm.Wizard.TemplateOptionsUnsupported"));
        SelectedPaper = template.Settings.PaperSize;
        SelectedOrientation = OrientationOptions.Single(option => option.Value == template.Settings.Orientation);
        SelectedDuplex = DuplexOptions.Single(option => option.Value == template.Settings.Duplex);
        SelectedColor = ColorOptions.Single(option => option.Value == template.Settings.Color);
        SelectedFinishing = FinishingOptions.Single(option => option.Value == template.Settings.Finishing);
        Collate = template.Settings.Collate;
        // Missing paper source or media type becomes an empty string for the text fields;
        // BuildCurrentSettings turns blank text back into null, so the template's null survives a
        // round trip.
        PaperSource = template.Settings.PaperSource ?? ""; MediaType = template.Settings.MediaType ?? "";
        source.ForceWholeDocument = false;
        source.GroupingMode = SourceItemViewModel.GroupingOptions.Single(option => option.Value == template.Grouping.Mode);
        source.PagesPerSet = template.Grouping.PagesPerSet;
        source.CustomRanges = template.Grouping.CustomRanges ?? "";
        source.AllowIncompleteLastSet = template.Grouping.AllowIncompleteLastSet;
        source.FreshSheetPerUnit = template.Grouping.FreshSheetPerUnit;
        source.Copies = template.Copies;
        // Grouping, copies and print settings have all changed, so any existing preview no longer
        // matches and is marked dirty.
        MarkPreviewDirty();
        TemplateStatus = SR.Get("Vm.Wizard.TemplateApplied");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Call after any change to the wizard step, sources or draft state. Bound visibility flags and
    /// labels are computed properties, so the view only sees them update through these
    /// notifications. Buttons re-check CanExecute only when RaiseCanExecuteChanged is called on
    /// their commands. NotifyUxState runs last, after all wizard state has been announced.
    /// </summary>
    private void NotifyWizardState()
    {
        OnPropertyChanged(nameof(CanConfigureSeparator));
        OnPropertyChanged(nameof(QuickPdfPaperIssue));
        OnPropertyChanged(nameof(HasQuickPdfPaperIssue));
        foreach (var name in new[] { nameof(WizardStep), nameof(CanEditDraft), nameof(ShowMaterials), nameof(ShowSourceTable),
            nameof(ShowStructureSelector), nameof(ShowStructure), nameof(ShowDevices), nameof(ShowPreview), nameof(ShowFinalReview),
            nameof(ShowDraftInputs), nameof(CanWizardBack), nameof(CanWizardNext), nameof(WizardNextLabel), nameof(WizardTitle), nameof(WizardHelp),
            nameof(PlanSummary), nameof(PlanWarnings), nameof(ReviewAcknowledged), nameof(CanFreeze), nameof(ShowEmptyImport),
            nameof(ShowFileTable), nameof(QuickPdfPrinter), nameof(QuickPdfSheetSummary), nameof(ShowQuickPdfEntry),
            nameof(ShowQuickPdfSettings), nameof(ShowDetailedPrintSettings), nameof(ShowQuickPdfReview), nameof(ShowDetailedReview), nameof(QuickPdfSummary) })
            OnPropertyChanged(name);
        (QuickPdfCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (NewPrintTaskCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (WizardNextCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged(); (WizardBackCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (SaveTaskTemplateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (ApplyTaskTemplateCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (FreezeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RefreshAssemblyCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (OpenCurrentAssemblyCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        // The confirm flag is raised just before its command re-queries CanExecute, which keeps
        // the bound flag and the button in step.
        OnPropertyChanged(nameof(CanConfirmPhysicalAssembly));
        (ConfirmPhysicalAssemblyCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (SaveAssemblySelectionCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (MoveSourceUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (MoveSourceDownCommand as RelayCommand)?.RaiseCanExecuteChanged();
        NotifyUxState();
    }

    /// <summary>
    /// Delta is the signed step. With Sources [A,B,C] and B selected, delta -1 gives target 0 and
    /// [B,A,C]. With C selected and delta +1, target 3 is not below Count 3, so nothing moves.
    /// Nothing moves either when the draft can't be edited or no source is selected.
    /// </summary>
    private void MoveSource(int delta)
    {
        if (!CanEditDraft || SelectedSource is null) return;
        var index = Sources.IndexOf(SelectedSource); var target = index + delta;
        if (index < 0 || target < 0 || target >= Sources.Count) return;
        // The selected item is captured and reassigned so SelectedSource still points at the moved
        // item after the collection change.
        var selected = SelectedSource; Sources.Move(index, target); SelectedSource = selected;
        // The order is part of the plan, so a reviewed preview no longer matches the draft.
        MarkPreviewDirty();
    }

    /// <summary>
    /// Paper source and media type are trimmed, and blank text becomes null. For example, " Tray 2
    /// " becomes "Tray 2", while "   " becomes null.
    /// </summary>
    private PrintSettings BuildCurrentSettings() =>
        new(SelectedPaper, SelectedOrientation.Value, SelectedDuplex.Value,
            SelectedColor.Value, string.IsNullOrWhiteSpace(PaperSource) ? null : PaperSource.Trim(),
            string.IsNullOrWhiteSpace(MediaType) ? null : MediaType.Trim(), SelectedFinishing.Value, Collate);

    /// <summary>
    /// One static client is shared by all instances. Because redirects are turned off, a redirect
    /// response reaches the caller instead of being followed.
    /// </summary>
    private static readonly HttpClient PrinterModelHttp = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Single throws if the outcome has no entry in FeedbackOutcomeOptions, or more than one.
    /// </summary>
    private string FeedbackOutcomeLabel(UserFeedbackFollowupOutcome outcome) =>
        FeedbackOutcomeOptions.Single(x => x.Value == outcome).Label;

    /// <summary>Returns the stored UI dispatcher, falling back to the application's dispatcher.</summary>
    private Dispatcher? UiDispatcher() => _uiDispatcher ?? System.Windows.Application.Current?.Dispatcher;

    /// <summary>Carries the binding, receipt, revision and version of one feedback submission.</summary>
    private sealed record FeedbackCandidate(
        UserFeedbackOutboxBinding Binding, UserFeedbackReceipt Receipt, long Revision, string Version);

    /// <summary>Forwards MCP activity to a target that can be set after construction.</summary>
    private sealed class McpActivityRelay : IMcpActivityRecorder
    {
        /// <summary>
        /// Until Target is set, Record drops the activity without error, so the relay can be handed
        /// out before its recorder exists.
        /// </summary>
        public IMcpActivityRecorder? Target { get; set; }
        public void Record(string clientName, string toolName, bool succeeded, string summary) =>
            Target?.Record(clientName, toolName, succeeded, summary);
    }

    /// <summary>
    /// Delegates to the owning view model, so the automation interface reads the same license
    /// status the window shows.
    /// </summary>
    private sealed class ViewModelLicenseStatusProvider(MainViewModel owner) : IMcpLicenseStatusProvider
    {
        public Task<(string State, string DisplayText, DateTimeOffset? LeaseExpiresAt)> GetStatusAsync(
            CancellationToken cancellationToken = default) =>
            owner.GetMcpLicenseStatusAsync(cancellationToken);
    }

    private sealed class ViewModelTemplateReader(string dataRoot) : IMcpTemplateReader
    {
        /// <summary>
        /// A new store is created for each call, so every listing reads the current templates from
        /// dataRoot rather than a cached copy.
        /// </summary>
        public async Task<IReadOnlyList<McpTemplateInfo>> ListTemplatesAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var templates = await new TaskTemplateStore(dataRoot).LoadAsync(cancellationToken).ConfigureAwait(false);
                return [.. templates.Select(t => new McpTemplateInfo(
                    t.Id, t.Name, t.Copies,
                    t.Settings.PaperSize, t.Settings.Orientation, t.Settings.Duplex,
                    t.Settings.Color, t.Settings.Finishing, t.Settings.Collate,
                    t.Settings.PaperSource, t.Settings.MediaType))];
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // I/O, access, data-format and JSON errors give an empty list instead of a
                // failure. Any other exception still propagates.
                return [];
            }
        }
    }

    /// <summary>Shared with the operator advisory embedded in MCP device inventory.</summary>
    private sealed class ViewModelPrinterAdvisor(MainViewModel owner)
        : IMcpPrinterAdvisor
    {
        /// <summary>
        /// Virtual printers, and IDs starting with "SIM-" in any letter case, get no description.
        /// Other printers are matched against the printer model database. A match reads as display
        /// name, " · ", technology label, then the output-face suffix. No match gives null.
        /// </summary>
        public string? DescribePrinter(PrinterCapabilityProfile printer)
        {
            if (printer.IsVirtual || printer.PrinterId.StartsWith("SIM-", StringComparison.OrdinalIgnoreCase))
                return null;
            var match = owner._printerModels.Match(printer);
            return match is null ? null
                : match.DisplayName + " · " + TechnologyLabel(match.Technology) + OutputFaceSuffix(match.OutputFace);
        }
    }

    /// <summary>A UI operation with its generation, optional cancellation and completion.</summary>
    internal sealed class UiOperation(long generation, bool documentWork)
    {
        internal long Generation { get; } = generation;
        /// <summary>
        /// A cancellation source exists only for document work. Other operations leave it null and
        /// can't be cancelled through it.
        /// </summary>
        internal System.Threading.CancellationTokenSource? Cancellation { get; } =
            documentWork ? new System.Threading.CancellationTokenSource() : null;
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiters of Completion from running inline on the
        /// thread that completes it.
        /// </summary>
        internal System.Threading.Tasks.TaskCompletionSource Completion { get; } = new(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        internal Exception? Failure { get; set; }
        internal Exception? ConsumptionFailure { get; set; }
        internal Exception? CancellationFailure { get; set; }
        internal bool CancellationRequested { get; set; }
        internal bool ObservedForClose { get; set; }
        /// <summary>
        /// True only when cancellation was requested and the failure is an
        /// OperationCanceledException that does not also implement IOfficeCleanupUnconfirmed.
        /// </summary>
        internal bool IsCleanCancellation =>
            Failure is OperationCanceledException and not IOfficeCleanupUnconfirmed && CancellationRequested;
    }

    /// <summary>Active close admission. Disposing ends admission while this lease is still current.</summary>
    internal sealed class CloseAdmissionLease(MainViewModel owner, long generation) : IDisposable
    {
        internal long Generation { get; } = generation;
        /// <summary>
        /// A lease is current only while it is the very instance stored in the owner's
        /// _closeAdmission.
        /// </summary>
        internal bool IsCurrent => ReferenceEquals(owner._closeAdmission, this);

        public void Dispose()
        {
            // A stale lease does nothing when disposed, so an older lease can't end a newer
            // admission.
            if (!IsCurrent) return;
            owner._closeAdmission = null;
            // Clearing admission changes what the UI may allow, so UI state is refreshed right
            // away.
            owner.NotifyUiState();
        }
    }

    /// <summary>Automatic checking, when the database was last checked and how it went.</summary>
    private sealed record PrinterModelPreferences(bool Automatic, DateTimeOffset? LastCheck, string Status);

    /// <summary>A printer added to the array, with its queue, capability, endpoint,
    /// hardware id, technology and model.</summary>
    private sealed record ArrayDevice(
        string Queue, string Capability, string Endpoint, string HardwareId,
        PrinterTechnology Technology, string Model);

    /// <summary>The review version and the devices added to it.</summary>
    private sealed partial record ArrayReview(int Version, ArrayDevice[] Devices);
}
