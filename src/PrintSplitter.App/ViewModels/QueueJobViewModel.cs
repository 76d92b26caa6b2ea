/*
 * Read-only queue row pairing a child job with its latest attempt, turning job fields into display
 * text and status flags.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

public sealed class QueueJobViewModel
{
    public QueueJobViewModel(PrintChildJob job, string fileName, PrintAttempt? latestAttempt)
    {
        Job = job;
        LatestAttempt = latestAttempt;
        FileName = fileName;
    }

    public PrintChildJob Job { get; }
    public PrintAttempt? LatestAttempt { get; }
    public Guid Id => Job.Id;
    public int Sequence => Job.Sequence;
    public string FileName { get; }
    public string Pages => $"{Job.PageStart}-{Job.PageEnd}";
    /// <summary>
    /// CopyStart 4 with CopyCount 3 shows copies 4 to 6 and a count of 3.
    /// </summary>
    public string Copies => SR.Format("Vm.Rows.CopiesFormat", Job.CopyStart, Job.CopyStart + Job.CopyCount - 1, Job.CopyCount);
    public long Impressions => Job.EstimatedImpressions;
    public string UnitSummary => Job.Unit is null ? SR.Get("Vm.Rows.WholeDocumentLegacy") : $"{Job.Unit.Mode} / {Job.Unit.Start}-{Job.Unit.End}";
    public string Printer => Job.AssignedPrinterId ?? SR.Get("Vm.Rows.WaitingAssignment");
    public string Status => StatusLabels.Child(Job.Status);
    /// <summary>
    /// Shows a dash when there is no attempt or no Windows job ID.
    /// </summary>
    public string WindowsJobId => LatestAttempt?.WindowsJobId?.ToString() ?? "—";
    public bool NeedsAttention => Job.Status is ChildJobStatus.FailedConfirmed or ChildJobStatus.Unknown;
    public bool IsUnknown => Job.Status == ChildJobStatus.Unknown;
    /// <summary>
    /// Unknown status flags attention but is not offered for manual reprint.
    /// </summary>
    public bool CanManualReprint => Job.Status is ChildJobStatus.FailedConfirmed or ChildJobStatus.CancelledConfirmed;
}
