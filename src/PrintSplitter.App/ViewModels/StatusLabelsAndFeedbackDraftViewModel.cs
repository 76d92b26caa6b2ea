/*
 * Maps batch and child-job status values to localized display strings, and drives a problem-report
 * form in which the user picks one option from each of four fixed localized lists, confirms, and
 * then previews the result. Any change to a selection issues a new report id, clears the
 * confirmation and resets the preview text, so a preview is only ever produced from a confirmed,
 * unchanged set of choices. The prepare command is enabled only when all four picks belong to
 * their lists and Confirmed is true. Running it builds a snapshot submission and shows its
 * serialized bytes decoded as UTF-8.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Input;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

/// <summary>
/// Each lookup goes through a switch. For a value with no listed arm, such as an integer cast to
/// the enum, the discard arm returns ToString(), so the user sees the raw member name or number
/// instead of a localized label.
/// </summary>
public static class StatusLabels
{
    public static string Batch(BatchStatus status) => status switch
    {
        BatchStatus.Draft => SR.Get("Vm.Status.Batch.Draft"),
        BatchStatus.Frozen => SR.Get("Vm.Status.Batch.Frozen"),
        BatchStatus.Running => SR.Get("Vm.Status.Batch.Running"),
        BatchStatus.Paused => SR.Get("Vm.Status.Batch.Paused"),
        BatchStatus.NeedsAttention => SR.Get("Vm.Status.Batch.NeedsAttention"),
        BatchStatus.CompletedReported => SR.Get("Vm.Status.Batch.CompletedReported"),
        BatchStatus.Cancelled => SR.Get("Vm.Status.Batch.Cancelled"),
        BatchStatus.Archived => SR.Get("Vm.Status.Batch.Archived"),
        _ => status.ToString()
    };

    public static string Child(ChildJobStatus status) => status switch
    {
        ChildJobStatus.Pending => SR.Get("Vm.Status.Job.Pending"),
        ChildJobStatus.Preparing => SR.Get("Vm.Status.Job.Preparing"),
        ChildJobStatus.Ready => SR.Get("Vm.Status.Job.Ready"),
        ChildJobStatus.Submitting => SR.Get("Vm.Status.Job.Submitting"),
        ChildJobStatus.Submitted => SR.Get("Vm.Status.Job.Submitted"),
        ChildJobStatus.Processing => SR.Get("Vm.Status.Job.Processing"),
        ChildJobStatus.CompletedReported => SR.Get("Vm.Status.Job.CompletedReported"),
        ChildJobStatus.FailedConfirmed => SR.Get("Vm.Status.Job.FailedConfirmed"),
        ChildJobStatus.CancelledConfirmed => SR.Get("Vm.Status.Job.CancelledConfirmed"),
        ChildJobStatus.Unknown => SR.Get("Vm.Status.Job.Unknown"),
        ChildJobStatus.SkippedByUser => SR.Get("Vm.Status.Job.SkippedByUser"),
        ChildJobStatus.Retired => SR.Get("Vm.Status.Job.Retired"),
        _ => status.ToString()
    };
}

public sealed class UserFeedbackDraftViewModel : ObservableObject
{
    /// <summary>
    /// Stored once and copied unchanged into every submission that CreateSubmission builds.
    /// </summary>
    private readonly string version;
    private Choice<FeedbackArea>? _area;
    private Choice<FeedbackAction>? _action;
    private Choice<FeedbackExpected>? _expected;
    private Choice<FeedbackObserved>? _observed;
    private bool _confirmed;
    /// <summary>
    /// Replaced on every effective selection change, so submissions built from different choices
    /// never share an id. Preparing again with unchanged choices reuses the same id.
    /// </summary>
    private Guid _id;
    /// <summary>
    /// Holds either an instruction string (initial or reconfirm) or the serialized submission text
    /// written by PrepareCommand.
    /// </summary>
    private string _preview;
    /// <summary>
    /// Created lazily by PrepareCommand, so Notify has to cope with it still being null.
    /// </summary>
    private RelayCommand? _prepare;

    public UserFeedbackDraftViewModel(string softwareVersion)
    {
        version = softwareVersion;
        // The four option lists are built once here. Complete later checks that each selected
        // choice is contained in its own list.
        Areas = Array.AsReadOnly([
            new Choice<FeedbackArea>(SR.Get("Vm.Draft.AreaImport"), FeedbackArea.Import),
            new Choice<FeedbackArea>(SR.Get("Vm.Draft.AreaPreview"), FeedbackArea.Preview),
            new Choice<FeedbackArea>(SR.Get("Vm.Draft.AreaGrouping"), FeedbackArea.Grouping),
            new Choice<FeedbackArea>(SR.Get("Vm.Draft.AreaPrinting"), FeedbackArea.Printing),
            new Choice<FeedbackArea>(SR.Get("Vm.Draft.AreaAssembly"), FeedbackArea.Assembly),
            new Choice<FeedbackArea>(SR.Get("Vm.Draft.AreaAuth"), FeedbackArea.Authorization),
            new Choice<FeedbackArea>(SR.Get("Vm.Draft.AreaApp"), FeedbackArea.Application)]);
        Actions = Array.AsReadOnly([
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActImport"), FeedbackAction.ImportDocument),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActEngine"), FeedbackAction.ChooseEngine),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActSheets"), FeedbackAction.SelectWorksheets),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActPreview"), FeedbackAction.InspectPreview),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActUnits"), FeedbackAction.ConfigureUnits),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActDevices"), FeedbackAction.ChooseDevices),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActFreeze"), FeedbackAction.FreezeBatch),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActStart"), FeedbackAction.StartBatch),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActStatus"), FeedbackAction.InspectStatus),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActAssemble"), FeedbackAction.AssembleOutput),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActActivate"), FeedbackAction.ActivateLicense),
            new Choice<FeedbackAction>(SR.Get("Vm.Draft.ActRestart"), FeedbackAction.RestartApplication)]);
        Expectations = Array.AsReadOnly([
            new Choice<FeedbackExpected>(SR.Get("Vm.Draft.ExpMatches"), FeedbackExpected.OutputMatchesPreview),
            new Choice<FeedbackExpected>(SR.Get("Vm.Draft.ExpComplete"), FeedbackExpected.AllUnitsComplete),
            new Choice<FeedbackExpected>(SR.Get("Vm.Draft.ExpLicense"), FeedbackExpected.LicenseUsable),
            new Choice<FeedbackExpected>(SR.Get("Vm.Draft.ExpResponsive"), FeedbackExpected.ApplicationResponsive)]);
        Observations = Array.AsReadOnly([
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsNoOutput"), FeedbackObserved.NoOutput),
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsMissingPages"), FeedbackObserved.MissingPages),
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsLayout"), FeedbackObserved.UnexpectedLayout),
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsOrder"), FeedbackObserved.UnexpectedOrder),
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsDuplicate"), FeedbackObserved.DuplicateOutput),
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsError"), FeedbackObserved.ApplicationError),
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsDenied"), FeedbackObserved.AuthorizationDenied),
            new Choice<FeedbackObserved>(SR.Get("Vm.Draft.ObsOther"), FeedbackObserved.Other)]);
        // Gives the draft an id before any selection is made. Changed replaces it later.
        _id = Guid.NewGuid();
        _preview = SR.Get("Vm.Draft.PreviewInit");
    }

    public IReadOnlyList<Choice<FeedbackArea>> Areas { get; }
    public IReadOnlyList<Choice<FeedbackAction>> Actions { get; }
    public IReadOnlyList<Choice<FeedbackExpected>> Expectations { get; }
    public IReadOnlyList<Choice<FeedbackObserved>> Observations { get; }

    /// <summary>
    /// Changed runs only when SetProperty returns true. Re-selecting the same option therefore
    /// keeps the id, the confirmation and the current preview.
    /// </summary>
    public Choice<FeedbackArea>? Area { get => _area; set { if (SetProperty(ref _area, value)) Changed(); } }
    public Choice<FeedbackAction>? Action { get => _action; set { if (SetProperty(ref _action, value)) Changed(); } }
    public Choice<FeedbackExpected>? Expected { get => _expected; set { if (SetProperty(ref _expected, value)) Changed(); } }
    public Choice<FeedbackObserved>? Observed { get => _observed; set { if (SetProperty(ref _observed, value)) Changed(); } }
    /// <summary>
    /// Confirmed calls only Notify, not Changed, so ticking or clearing it never replaces the id or
    /// the preview. Changed also writes false here, which re-enters this setter and notifies when
    /// the value was true.
    /// </summary>
    public bool Confirmed { get => _confirmed; set { if (SetProperty(ref _confirmed, value)) Notify(); } }
    /// <summary>
    /// The private setter means only PrepareCommand and Changed can change the preview.
    /// </summary>
    public string Preview { get => _preview; private set => SetProperty(ref _preview, value); }

    /// <summary>
    /// All four choices are required. The null test comes first in each pair, and Contains then
    /// rejects a choice that does not equal an entry of its list, for example one assigned from
    /// outside these collections.
    /// </summary>
    public bool Complete => Area is not null && Areas.Contains(Area) &&
        Action is not null && Actions.Contains(Action) &&
        Expected is not null && Expectations.Contains(Expected) &&
        Observed is not null && Observations.Contains(Observed);

    public bool CanPrepare => Complete && Confirmed;

    public string ModeNotice => SR.Get("Vm.Draft.ModeNotice");

    /// <summary>
    /// The command is created on first access. Its canExecute mirrors CanPrepare, and its action
    /// calls CreateSubmission, which throws if CanPrepare is false at that moment.
    /// </summary>
    public ICommand PrepareCommand => _prepare ??= new RelayCommand(
        () => Preview = System.Text.Encoding.UTF8.GetString(UserFeedbackContract.Serialize(CreateSubmission())),
        () => CanPrepare);

    /// <summary>
    /// The guard makes the later ! operators hold, because CanPrepare implies Complete, which has
    /// already tested all four choices for null. The single Action value is wrapped in a
    /// one-element collection, and the result is passed through UserFeedbackContract.Snapshot.
    /// </summary>
    public UserFeedbackSubmission CreateSubmission()
    {
        if (!CanPrepare) throw new DomainValidationException("FEEDBACK_REVIEW_REQUIRED");
        return UserFeedbackContract.Snapshot(new(
            1, _id, version, Area!.Value, [Action!.Value],
            Expected!.Value, Observed!.Value, null));
    }

    /// <summary>
    /// The order matters. A new id comes first, then clearing Confirmed, which notifies if it was
    /// true, then the reconfirm text, and finally Notify so that Complete is re-read for the new
    /// selection. Example: the draft is confirmed and Area changes from Import to Preview. The id
    /// is replaced, Confirmed goes from true to false, the preview shows the reconfirm text and the
    /// prepare command is disabled.
    /// </summary>
    private void Changed()
    {
        _id = Guid.NewGuid(); Confirmed = false;
        Preview = SR.Get("Vm.Draft.ChangedReconfirm");
        Notify();
    }

    /// <summary>
    /// Raises change notifications for both derived properties and explicitly asks the command to
    /// re-evaluate CanPrepare. That request is skipped while the command has not been created yet.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(Complete));
        OnPropertyChanged(nameof(CanPrepare));
        _prepare?.RaiseCanExecuteChanged();
    }
}

/// <summary>One offered follow-up outcome with its label.</summary>
public sealed record FeedbackOutcomeOption(string Label, UserFeedbackFollowupOutcome Value);

/// <summary>A problem report in the local outbox: its id, pending or received state, and the receipt time.</summary>
public sealed record FeedbackDisplayRow(Guid SubmissionId, string State, string ReceivedAt);

/// <summary>One follow-up the service holds for a report, as shown in the history list.</summary>
public sealed record FeedbackFollowupDisplayRow(Guid FollowupId, long IssueRevision, string TestedVersion, string Outcome, string ReceivedAt);

/// <summary>A follow-up in the local outbox, paused, pending or received.</summary>
public sealed record FeedbackLocalFollowupRow(Guid FollowupId, long IssueRevision, string TestedVersion, string Outcome, string State);
