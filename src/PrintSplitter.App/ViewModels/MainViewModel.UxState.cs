/*
 * MainViewModel turns the draft, printer and queue state into what the UI shows: visibility flags,
 * badge counts, shortcut handlers, driver option lists and a plain-language reason for each
 * disabled Next, Preview or Freeze action. Almost every property here is computed from other state
 * and has no change notification of its own, so NotifyUxState must run after any state change for
 * these bindings to update. Progress moves through WizardStep 0 to 4, and AdvancedMode shows every
 * section at once. The quick single-PDF path is gated by CanUseQuickPdfSettings. The
 * acknowledgements form a chain: a current preview, then AssemblyAcknowledged, then
 * ReviewAcknowledged.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;

using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The banner shows only when a batch id exists, nothing is executing, and the batch is Frozen
    /// or Paused; any other status hides it.
    /// </summary>
    public bool ShowQueueStartBanner => _currentBatchId is not null
        && _activeExecution is null
        && _currentBatchStatus is BatchStatus.Frozen or BatchStatus.Paused;

    /// <summary>
    /// Any status other than Paused gets the saved wording. That includes statuses for which the
    /// banner is hidden, so this text only matters while ShowQueueStartBanner is true.
    /// </summary>
    public string QueueStartBannerText =>
        _currentBatchStatus == BatchStatus.Paused
            ? SR.Format("Vm.Ux.QueuePausedBanner", QueueStartLabel)
            : SR.Format("Vm.Ux.QueueSavedBanner", QueueStartLabel);

    /// <summary>
    /// Counts only jobs that are still waiting or in progress (Ready, Submitted, Pending, Processing);
    /// jobs in any other status are left out of the badge.
    /// </summary>
    public int QueueBadgeCount => QueueJobs.Count(job => job.Job.Status is ChildJobStatus.Ready or ChildJobStatus.Submitted or ChildJobStatus.Pending or ChildJobStatus.Processing);

    public bool HasQueueBadge => QueueBadgeCount > 0;

    public int AttentionBadgeCount => AttentionJobs.Count;

    public bool HasAttentionBadge => AttentionBadgeCount > 0;

    /// <summary>
    /// Returns null whenever Next is enabled, so the UI shows no reason. Otherwise the reasons are
    /// checked in priority order: shutdown, then busy, then a running execution, then the rules for
    /// each step.
    /// </summary>
    public string WizardNextDisabledReason
    {
        get
        {
            if (CanWizardNext)
            {
                return null;
            }
            if (UiAdmissionSealed)
            {
                return SR.Get("Vm.Ux.DisabledShutdown");
            }
            if (IsBusy)
            {
                return SR.Get("Vm.Ux.DisabledBusy");
            }
            if (_activeExecution is not null)
            {
                return SR.Get("Vm.Ux.DisabledRunning");
            }

            // Arms are tried top to bottom, so at step 2 the quick-PDF copies check comes before
            // the printer checks. Example: on the quick path with two printers selected,
            // HasSelectedPrinters is true but QuickPdfPrinter is null, so the one-printer reason
            // is returned. Quick review at step 3 returns null on purpose, because freezing
            // happens on that step. Step 4 and any other case fall through to null.
            return WizardStep switch
            {
                0 or 1 when !HasSources => SR.Get("Vm.Ux.DisabledNeedFile"),
                2 when !HasSources => SR.Get("Vm.Ux.DisabledNeedFile"),
                2 when ShowQuickPdfSettings && Sources.Count > 0 && Sources[0].Copies < 1 => SR.Get("Domain.SplitPlanner.CopiesPositive"),
                2 when ShowQuickPdfSettings && QuickPdfPrinter is null => SR.Get("Vm.Ux.DisabledNeedOnePrinter"),
                2 when HasQuickPdfPaperIssue => QuickPdfPaperIssue,
                2 when !HasSelectedPrinters => SR.Get("Vm.Ux.DisabledNeedPrinter"),
                3 when ShowQuickPdfReview => null,
                3 when !PreviewCurrent => SR.Get("Vm.Ux.DisabledNeedPreview"),
                3 when !AssemblyAcknowledged => SR.Get("Vm.Ux.DisabledNeedAssemblyAck"),
                _ => null
            };
        }
    }

    /// <summary>
    /// The specific reasons mirror the obvious gates. When they all pass but CanPreview is still
    /// false, the general message is the fallback, so a disabled Preview always returns some text.
    /// </summary>
    public string PreviewDisabledReason
    {
        get
        {
            if (CanPreview)
            {
                return null;
            }
            if (UiAdmissionSealed)
            {
                return SR.Get("Vm.Ux.PreviewDisabledShutdown");
            }
            if (IsBusy)
            {
                return SR.Get("Vm.Ux.DisabledBusy");
            }
            if (!HasSources)
            {
                return SR.Get("Vm.Ux.DisabledNeedFile");
            }
            if (!HasSelectedPrinters)
            {
                return SR.Get("Vm.Ux.DisabledNeedPrinter");
            }
            return SR.Get("Vm.Ux.PreviewDisabledGeneral");
        }
    }

    /// <summary>
    /// Checks run in the order a user would fix them: shutdown, busy, inputs, printer
    /// identification, mixed-model and distinct-printer confirmations, preview freshness, the two
    /// acknowledgements, then the wizard step. Only the first failing check is reported.
    /// </summary>
    public string FreezeDisabledReason
    {
        get
        {
            if (CanFreeze)
            {
                return null;
            }

            if (UiAdmissionSealed)
            {
                return SR.Get("Vm.Ux.FreezeDisabledShutdown");
            }
            if (IsBusy)
            {
                return SR.Get("Vm.Ux.DisabledBusy");
            }
            if (!HasSources)
            {
                return SR.Get("Vm.Ux.DisabledNeedFile");
            }
            if (!HasSelectedPrinters)
            {
                return SR.Get("Vm.Ux.DisabledNeedPrinter");
            }
            if (HasUnidentifiedPrinterSelection)
            {
                return SR.Get("Vm.Ux.FreezeDisabledModelCheck");
            }
            if (NeedsMixedModelConfirmation && !MixedModelConfirmed)
            {
                return SR.Get("Vm.Ux.FreezeDisabledMixedModels");
            }
            if (NeedsDistinctPrinterReview && !DistinctPrintersConfirmed)
            {
                return SR.Get("Vm.Ux.FreezeDisabledDistinctPrinters");
            }
            // A preview counts as stale if it is flagged out of date, missing, or was built at a
            // different draft revision. Example: preview built at revision 7, then one edit moves
            // the draft to 8, so this reason is shown.
            if (!PreviewCurrent || _preview is null || _previewRevision != _draftRevision)
            {
                return SR.Get("Vm.Ux.FreezeDisabledDirtyPreview");
            }

            // The quick-PDF review skips both acknowledgements, matching CanFreezeReviewedDraft.
            if (!ShowQuickPdfReview && !AssemblyAcknowledged)
            {
                return SR.Get("Vm.Ux.FreezeDisabledAssemblyAck");
            }

            if (!ShowQuickPdfReview && !ReviewAcknowledged)
            {
                return SR.Get("Vm.Ux.FreezeDisabledFinalAck");
            }

            // In wizard mode, freezing is allowed only on the final step 4, unless the quick
            // review is showing.
            if (!AdvancedMode && !ShowQuickPdfReview && WizardStep != 4)
            {
                return SR.Get("Vm.Ux.FreezeDisabledStep");
            }
            return SR.Get("Vm.Ux.FreezeDisabledGeneral");
        }
    }

    /// <summary>
    /// Only RefreshDriverCapabilityOptions assigns this list, always replacing it as a whole.
    /// </summary>
    public IReadOnlyList<string> PaperSourceOptions
    {
        get => _paperSourceOptions;
        private set => SetProperty(ref _paperSourceOptions, value);
    }

    public IReadOnlyList<string> MediaTypeOptions
    {
        get => _mediaTypeOptions;
        private set => SetProperty(ref _mediaTypeOptions, value);
    }

    /// <summary>
    /// On the first tab, when a preview is possible, the shortcut runs Preview; otherwise it
    /// refreshes printers. The result reports whether any command actually ran.
    /// </summary>
    public bool TryExecuteRefreshShortcut()
    {
        if (SelectedTabIndex is 0 && CanPreview && PreviewCommand.CanExecute(null))
        {
            PreviewCommand.Execute(null);
            return true;
        }

        if (RefreshPrintersCommand.CanExecute(null))
        {
            RefreshPrintersCommand.Execute(null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deleting a source by keyboard is honoured only on the first tab, while the draft is editable
    /// and a source can be removed.
    /// </summary>
    public bool TryExecuteDeleteSelectedSourceShortcut()
    {
        if (SelectedTabIndex is not 0 || !CanEditDraft || !CanRemoveSource || !RemoveSourceCommand.CanExecute(null))
        {
            return false;
        }

        RemoveSourceCommand.Execute(null);
        return true;
    }

    /// <summary>
    /// Same gates as delete, without the selection requirement.
    /// </summary>
    public bool TryExecuteAddFilesShortcut()
    {
        if (SelectedTabIndex is not 0 || !CanEditDraft || !AddFilesCommand.CanExecute(null))
        {
            return false;
        }

        AddFilesCommand.Execute(null);
        return true;
    }

    /// <summary>
    /// Blank input and the exact Auto label (case-sensitive, after trimming) both become an empty
    /// string, meaning no explicit choice. Anything else is returned trimmed, e.g. "  Tray 2 "
    /// becomes "Tray 2".
    /// </summary>
    private static string NormalizeOptionalCapabilityInput(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        return string.Equals(trimmed, AutoOptionLabel, StringComparison.Ordinal) ? string.Empty : trimmed;
    }

    /// <summary>
    /// Uses the profiles of the selected printers. When none are selected, it falls back to every
    /// selectable printer, so the lists are already filled before a choice is made.
    /// </summary>
    private void RefreshDriverCapabilityOptions()
    {
        var selectedProfiles = Printers.Where(printer => printer.IsSelected).Select(printer => printer.Profile).ToArray();
        var profiles = selectedProfiles.Length > 0
            ? selectedProfiles
            : Printers.Where(printer => printer.CanSelect).Select(printer => printer.Profile).ToArray();
        // Paper sources and media types are built independently from the same set of profiles.
        PaperSourceOptions = BuildCapabilityChoices(profiles.Select(profile => profile.PaperSources));
        MediaTypeOptions = BuildCapabilityChoices(profiles.Select(profile => profile.MediaTypes));
    }

    /// <summary>
    /// Each profile's set is trimmed, stripped of blanks and deduplicated case-insensitively. Empty
    /// sets are dropped so that a printer reporting nothing does not wipe out the intersection. The
    /// Auto label is always first.
    /// </summary>
    private static IReadOnlyList<string> BuildCapabilityChoices(IEnumerable<IReadOnlySet<string>> sets)
    {
        var normalized = sets
            .Select(set => set.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase))
            .Where(set => set.Count > 0)
            .ToList();
        var options = new List<string> { AutoOptionLabel };
        if (normalized.Count == 0)
        {
            return options;
        }

        // Prefers values every printer supports. Example: {A, B} and {b, C} intersect
        // case-insensitively to {B}, giving [Auto, B].
        var intersection = new HashSet<string>(normalized[0], StringComparer.OrdinalIgnoreCase);
        foreach (var set in normalized.Skip(1))
        {
            intersection.IntersectWith(set);
        }

        // If the printers share nothing, it falls back to the union. Example: {A} and {C} give
        // [Auto, A, C]. Names are sorted case-insensitively after Auto.
        var names = intersection.Count > 0
            ? intersection
            : normalized.SelectMany(set => set).Distinct(StringComparer.OrdinalIgnoreCase);
        options.AddRange(names.OrderBy(item => item, StringComparer.OrdinalIgnoreCase));
        return options;
    }


    /// <summary>
    /// Classifies a free-text status message by keyword: error words first, then warning, then
    /// success, with Info as the default for blank or unmatched text. Order matters: "saved with
    /// error" is an Error, and "unverified" is caught as a Warning before the success check for
    /// "verified" is reached. English keywords ignore case; the others are matched ordinally.
    /// </summary>
    private static StatusSeverity InferStatusSeverity(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return StatusSeverity.Info;
        }

        if (message.Contains("失败", StringComparison.Ordinal)
            || message.Contains("错误", StringComparison.Ordinal)
            || message.Contains("不能", StringComparison.Ordinal)
            || message.Contains("禁止", StringComparison.Ordinal)
            || message.Contains("不一致", StringComparison.Ordinal)
            || message.Contains("不存在", StringComparison.Ordinal)
            || message.Contains("无效", StringComparison.Ordinal)
            || message.Contains("failed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("error", StringComparison.OrdinalIgnoreCase)
            || message.Contains("cannot", StringComparison.OrdinalIgnoreCase)
            || message.Contains("invalid", StringComparison.OrdinalIgnoreCase)
            || message.Contains("mismatch", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not found", StringComparison.OrdinalIgnoreCase))
        {
            return StatusSeverity.Error;
        }

        if (message.Contains("警告", StringComparison.Ordinal)
            || message.Contains("待核对", StringComparison.Ordinal)
            || message.Contains("取消", StringComparison.Ordinal)
            || message.Contains("暂停", StringComparison.Ordinal)
            || message.Contains("需", StringComparison.Ordinal)
            || message.Contains("已变化", StringComparison.Ordinal)
            || message.Contains("未找到", StringComparison.Ordinal)
            || message.Contains("warning", StringComparison.OrdinalIgnoreCase)
            || message.Contains("cancelled", StringComparison.OrdinalIgnoreCase)
            || message.Contains("canceled", StringComparison.OrdinalIgnoreCase)
            || message.Contains("paused", StringComparison.OrdinalIgnoreCase)
            || message.Contains("changed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("unverified", StringComparison.OrdinalIgnoreCase))
        {
            return StatusSeverity.Warning;
        }

        if (message.Contains("完成", StringComparison.Ordinal)
            || message.Contains("已保存", StringComparison.Ordinal)
            || message.Contains("已导出", StringComparison.Ordinal)
            || message.Contains("已清理", StringComparison.Ordinal)
            || message.Contains("通过", StringComparison.Ordinal)
            || message.Contains("已是最新", StringComparison.Ordinal)
            || message.Contains("completed", StringComparison.OrdinalIgnoreCase)
            || message.Contains("saved", StringComparison.OrdinalIgnoreCase)
            || message.Contains("exported", StringComparison.OrdinalIgnoreCase)
            || message.Contains("cleaned", StringComparison.OrdinalIgnoreCase)
            || message.Contains("verified", StringComparison.OrdinalIgnoreCase)
            || message.Contains("up to date", StringComparison.OrdinalIgnoreCase))
        {
            return StatusSeverity.Success;
        }

        return StatusSeverity.Info;
    }

    /// <summary>
    /// Rebuilds the capability lists first, so a change in printer selection refreshes the
    /// paper-source and media-type choices. It then raises change events for every computed UX
    /// property, since none of them notify on their own.
    /// </summary>
    private void NotifyUxState()
    {
        RefreshDriverCapabilityOptions();
        OnPropertyChanged(nameof(IsPhysicalPrintMode));
        OnPropertyChanged(nameof(ShowWizardProgress));
        OnPropertyChanged(nameof(WizardStepNumber));
        OnPropertyChanged(nameof(WizardProgressPercent));
        OnPropertyChanged(nameof(WizardStepBadge));
        OnPropertyChanged(nameof(ShowQueueStartBanner));
        OnPropertyChanged(nameof(QueueStartBannerText));
        OnPropertyChanged(nameof(QueueBadgeCount));
        OnPropertyChanged(nameof(HasQueueBadge));
        OnPropertyChanged(nameof(AttentionBadgeCount));
        OnPropertyChanged(nameof(HasAttentionBadge));
        OnPropertyChanged(nameof(WizardNextDisabledReason));
        OnPropertyChanged(nameof(PreviewDisabledReason));
        OnPropertyChanged(nameof(FreezeDisabledReason));
    }

    /// <summary>
    /// The preview is marked dirty only when SetDraftProperty reports a change, so a preview built
    /// under the old setting can no longer pass the freshness checks.
    /// </summary>
    public bool IncludeSeparator
    {
        get => _includeSeparator;
        set
        {
            if (SetDraftProperty(ref _includeSeparator, value))
            {
                MarkPreviewDirty();
            }
        }
    }

    /// <summary>
    /// Stays enabled while the separator is on, so it can always be switched off. Turning it on
    /// requires no finishing, no media type and collation enabled.
    /// </summary>
    public bool CanConfigureSeparator =>
        CanEditDraft
        && (IncludeSeparator || (SelectedFinishing.Value == FinishingMode.None
            && string.IsNullOrWhiteSpace(MediaType)
            && Collate));

    public ICommand PreviewSeparatorCommand { get; private set; } = null!;

    public ObservableCollection<AssemblyChoice> AssemblyChoices { get; }

    public ICommand SaveAssemblySelectionCommand { get; private set; } = null!;

    public ICommand WizardNextCommand { get; private set; } = null!;

    public ICommand WizardBackCommand { get; private set; } = null!;

    public ICommand NewPrintTaskCommand { get; private set; } = null!;

    public ICommand QuickPdfCommand { get; private set; } = null!;

    public ICommand SaveTaskTemplateCommand { get; private set; } = null!;

    public ICommand ApplyTaskTemplateCommand { get; private set; } = null!;

    public ICommand OpenAssemblyCommand { get; private set; } = null!;

    public ICommand RefreshAssemblyCommand { get; private set; } = null!;

    public ICommand MoveSourceUpCommand { get; private set; } = null!;

    public ICommand MoveSourceDownCommand { get; private set; } = null!;

    public ICommand ConfirmPhysicalAssemblyCommand { get; private set; } = null!;

    public ObservableCollection<PrintTaskTemplate> TaskTemplates { get; }

    public ObservableCollection<AssemblyManifestRow> AssemblyRows { get; }

    public int WizardStep => _wizardStep;

    /// <summary>
    /// Editing the draft requires no shutdown in progress, finished initialization, not busy and no
    /// active execution. Most commands and setters below depend on this.
    /// </summary>
    public bool CanEditDraft => !UiAdmissionSealed && _initialized && !IsBusy && _activeExecution is null;

    /// <summary>
    /// Changes are ignored while the draft is not editable; an actual change refreshes the wizard
    /// state.
    /// </summary>
    public bool AdvancedMode
    {
        get => _advancedMode;
        set
        {
            if (CanEditDraft && SetProperty(ref _advancedMode, value))
            {
                NotifyWizardState();
            }
        }
    }

    /// <summary>
    /// The stored value is ANDed with PreviewCurrent, so it can never become true without a current
    /// preview. Clearing it also clears the review acknowledgement through the field directly,
    /// which keeps the chain intact.
    /// </summary>
    public bool AssemblyAcknowledged
    {
        get => _assemblyAcknowledged;
        set
        {
            if (SetDraftProperty(ref _assemblyAcknowledged, value && PreviewCurrent))
            {
                if (!_assemblyAcknowledged)
                {
                    _reviewAcknowledged = false;
                }
                NotifyUiState();
            }
        }
    }

    /// <summary>
    /// Can only become true when the preview is current and the assembly is already acknowledged.
    /// </summary>
    public bool ReviewAcknowledged
    {
        get => _reviewAcknowledged;
        set
        {
            if (SetDraftProperty(ref _reviewAcknowledged, value && PreviewCurrent && AssemblyAcknowledged))
            {
                NotifyUiState();
            }
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Either the quick review is showing, or both
    /// acknowledgements are set and the wizard is advanced or on step 4. The preview must match the
    /// current draft revision in both cases.
    /// </summary>
    private bool CanFreezeReviewedDraft =>
        PreviewCurrent
        && _preview is not null
        && _previewRevision == _draftRevision
        && (ShowQuickPdfReview || AssemblyAcknowledged && ReviewAcknowledged && (AdvancedMode || WizardStep == 4));

    /// <summary>
    /// The quick path needs exactly one PDF (the extension is compared case-insensitively),
    /// positive copies, WholeDocument grouping, no finishing, no separator, and no explicit paper source
    /// or media type. The Count check comes first, so indexing Sources[0] cannot fail.
    /// </summary>
    private bool CanUseQuickPdfSettings =>
        Sources.Count == 1
        && Path.GetExtension(Sources[0].Path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
        && Sources[0].Copies > 0
        && Sources[0].GroupingMode.Value == PrintSplitter.Domain.PrintGroupingMode.WholeDocument
        && SelectedFinishing.Value == FinishingMode.None
        && !IncludeSeparator
        && string.IsNullOrWhiteSpace(PaperSource)
        && string.IsNullOrWhiteSpace(MediaType);

    public bool ShowQuickPdfEntry => !AdvancedMode && WizardStep == 0 && CanUseQuickPdfSettings;

    /// <summary>
    /// Quick settings also require the sole source to be the selected one.
    /// </summary>
    public bool ShowQuickPdfSettings => _quickPdfFlow && !AdvancedMode && WizardStep == 2 && Sources.Count == 1 && SelectedSource == Sources[0];

    /// <summary>
    /// Returns a printer only when exactly one is selected; zero or several selected give null.
    /// </summary>
    public PrinterItemViewModel QuickPdfPrinter
    {
        get
        {
            if (Printers.Count(printer => printer.IsSelected) != 1)
            {
                return null;
            }

            return Printers.First(printer => printer.IsSelected);
        }
        set
        {
            // The setter ignores the value unless quick settings are showing, the draft is
            // editable, and the value is a new, selectable member of Printers.
            if (!ShowQuickPdfSettings || !CanEditDraft || value is null || !value.CanSelect || !Printers.Contains(value) || value == QuickPdfPrinter)
            {
                return;
            }

            // The new printer is selected before the others are cleared, so a single selection
            // results.
            value.IsSelected = true;
            foreach (var other in Printers.Where(printer => printer != value && printer.IsSelected))
            {
                other.IsSelected = false;
            }
        }
    }

    public bool ShowEmptyImport => !AdvancedMode && WizardStep == 0 && !HasSources;

    public bool ShowFileTable => ShowSourceTable && !ShowEmptyImport;

    public bool ShowDetailedPrintSettings => !ShowQuickPdfSettings;

    /// <summary>
    /// Null when no quick printer is chosen or it supports SelectedPaper (case-insensitive).
    /// Otherwise the message lists the PaperOptions that printer does support, or names none if
    /// there are none.
    /// </summary>
    public string QuickPdfPaperIssue
    {
        get
        {
            var printer = ShowQuickPdfSettings ? QuickPdfPrinter : null;
            if (printer is null || printer.Profile.PaperSizes.Contains(SelectedPaper, StringComparer.OrdinalIgnoreCase))
            {
                return null;
            }

            var supported = PaperOptions.Where(paper => printer.Profile.PaperSizes.Contains(paper, StringComparer.OrdinalIgnoreCase)).ToArray();
            return supported.Length == 0
                ? SR.Format("Vm.Wizard.PrinterPaperUnsupported", printer.Name, SelectedPaper)
                : SR.Format("Vm.Wizard.PrinterPaperSupportedList", printer.Name, SelectedPaper, string.Join("、", supported));
        }
    }

    public bool HasQuickPdfPaperIssue => QuickPdfPaperIssue is not null;

    /// <summary>
    /// On top of the quick-path rules, the review needs one-sided printing and exactly one selected
    /// printer.
    /// </summary>
    public bool ShowQuickPdfReview => _quickPdfFlow && !AdvancedMode && WizardStep == 3 && CanUseQuickPdfSettings && SelectedDuplex.Value == DuplexMode.OneSided && Printers.Count(printer => printer.IsSelected) == 1;

    public bool ShowDetailedReview => !ShowQuickPdfReview;

    /// <summary>
    /// Empty while the preview is stale or missing. Otherwise it shows the sum of estimated sheets
    /// over all child jobs.
    /// </summary>
    public string QuickPdfSheetSummary => !PreviewCurrent || _preview is null
        ? ""
        : SR.Format("Vm.Wizard.QuickEstimatedSheets", _preview.ChildJobs.Sum(job => job.EstimatedSheets));

    /// <summary>
    /// The names of the selected printers are appended after the formatted summary, joined with the
    /// same separator as the paper list.
    /// </summary>
    public string QuickPdfSummary => Sources.Count == 1
        ? SR.Format("Vm.Wizard.QuickSummary", Sources[0].FileName, Sources[0].Copies, SelectedPaper, SelectedOrientation.Label, SelectedDuplex.Label, SelectedColor.Label) + string.Join("、", Printers.Where(printer => printer.IsSelected).Select(printer => printer.Name))
        : "";

    public bool ShowMaterials => AdvancedMode || WizardStep is 0 or 1;

    public bool ShowSourceTable => AdvancedMode || WizardStep == 0;

    public bool ShowStructureSelector => !AdvancedMode && WizardStep == 1;

    public bool ShowStructure => AdvancedMode || WizardStep == 1;

    public bool ShowDevices => AdvancedMode || WizardStep == 2;

    public bool ShowPreview => AdvancedMode || WizardStep >= 3;

    public bool ShowFinalReview => AdvancedMode || WizardStep == 4 || ShowQuickPdfReview;

    public bool ShowDraftInputs => ShowMaterials || ShowDevices;

    public bool CanWizardBack => CanEditDraft && WizardStep > 0;

    /// <summary>
    /// Step 4 is the last step. At step 3, Next is blocked during quick review because freezing
    /// happens there directly. At step 2, the extra checks apply only when quick settings are
    /// showing.
    /// </summary>
    public bool CanWizardNext => CanEditDraft && WizardStep < 4 && WizardStep switch
    {
        0 => HasSources,
        1 => HasSources,
        2 => HasSources && HasSelectedPrinters && (!ShowQuickPdfSettings || Sources[0].Copies > 0 && QuickPdfPrinter is not null && !HasQuickPdfPaperIssue),
        3 => !ShowQuickPdfReview && PreviewCurrent && AssemblyAcknowledged,
        _ => false
    };

    /// <summary>
    /// At step 0, when the quick entry is offered, Next leads to the detailed path instead. Step 3
    /// and beyond use the review label.
    /// </summary>
    public string WizardNextLabel => WizardStep switch
    {
        0 => ShowQuickPdfEntry ? SR.Get("Vm.Wizard.NextDetailed") : SR.Get("Vm.Wizard.NextConfigureFiles"),
        1 => SR.Get("Vm.Wizard.NextChoosePrinters"),
        2 => SR.Get("Vm.Wizard.NextPreview"),
        _ => SR.Get("Vm.Wizard.NextReview")
    };
}
