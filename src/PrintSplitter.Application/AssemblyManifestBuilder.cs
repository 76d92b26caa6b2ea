/*
 * Builds the collation sheet rows for a batch from one snapshot: it checks coverage once, maps
 * each replacement job back to the job it replaced, orders the jobs by where the original job
 * stood, and then turns each job into a row. Each row carries its file, pages, copies, printer,
 * outcome and handling note. The coverage result decides whether rows show selected or excluded,
 * or are flagged for checking.
 */
using System.Text.Json;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public static class AssemblyManifestBuilder
{
    public static AssemblyManifest Build(BatchSnapshot snapshot)
    {
        var sources = snapshot.Sources.ToDictionary(s => s.Id);
        var coverage = AssemblyCoverageValidator.Check(snapshot, null);
        // Maps each replacement child job id to the original job id, read from every
        // ReplacementLinked event message; a replacement id that appears twice makes ToDictionary
        // throw.
        var links = snapshot.Events.Where(e => e.EventType == "ReplacementLinked")
            .Select(e => JsonSerializer.Deserialize<ReplacementLink>(e.Message)!)
            .ToDictionary(l => l.ReplacementChildJobId, l => l.OriginalChildJobId);
        var jobs = snapshot.ChildJobs.ToDictionary(j => j.Id);
        // Walks the replacement chain back to the first original, so a replacement sorts where the
        // job it replaced stood; for example, if C replaced B and B replaced A with sequence 3, C
        // yields 3.
        int LogicalSequence(PrintChildJob job)
        {
            var visited = new HashSet<Guid>();
            while (links.TryGetValue(job.Id, out var previousId))
            {
                // Throws on a repeated id so that a cyclic chain cannot loop forever.
                if (!visited.Add(job.Id))
                    throw new DomainValidationException(SR.Get("AppSvc.Assembly.ReplacementCycle"));
                job = jobs[previousId];
            }
            return job.Sequence;
        }
        // Ties on logical position are broken by page start, copy start and then the job's own
        // sequence, so the order is stable.
        var rows = snapshot.ChildJobs.OrderBy(LogicalSequence)
            .ThenBy(j => j.PageStart).ThenBy(j => j.CopyStart).ThenBy(j => j.Sequence)
            .Select(j =>
            {
                // Uses the attempt with the highest number, or null when the job has no attempt;
                // its printer takes precedence over the assigned one.
                var attempt = snapshot.Attempts.Where(a => a.ChildJobId == j.Id)
                    .OrderByDescending(a => a.AttemptNumber).FirstOrDefault();
                var physicalPrinter = attempt?.PrinterId ?? j.AssignedPrinterId;
                var state = j.Status switch
                {
                    ChildJobStatus.CompletedReported => SR.Get("AppSvc.Assembly.StatusCompletedReported"),
                    ChildJobStatus.Unknown => SR.Get("AppSvc.Assembly.StatusUnknown"),
                    ChildJobStatus.SkippedByUser => SR.Get("AppSvc.Assembly.StatusSkipped"),
                    ChildJobStatus.CancelledConfirmed => SR.Get("AppSvc.Assembly.StatusCancelled"),
                    ChildJobStatus.FailedConfirmed => SR.Get("AppSvc.Assembly.StatusFailed"),
                    ChildJobStatus.Retired => SR.Get("AppSvc.Assembly.StatusRetired"),
                    _ => SR.Get("AppSvc.Assembly.StatusIncomplete")
                };
                // Overlap needs the same source, intersecting inclusive page ranges, and copy
                // ranges that intersect as half-open spans; copies starting at 1 with a count of 2
                // do not overlap copies starting at 3.
                bool overlaps = snapshot.ChildJobs.Any(other => other.Id != j.Id && other.SourceId == j.SourceId
                    && other.PageStart <= j.PageEnd && other.PageEnd >= j.PageStart
                    && other.CopyStart < j.CopyStart + j.CopyCount && other.CopyStart + other.CopyCount > j.CopyStart);
                var selected = coverage.SelectedIds.Contains(j.Id);
                // When coverage is exact, only selection matters; otherwise an overlap is reported
                // before completion status.
                string handling = coverage.IsExact
                    ? selected ? SR.Get("AppSvc.Assembly.HandlingSelected") : SR.Get("AppSvc.Assembly.HandlingExcluded")
                    : overlaps
                        ? SR.Get("AppSvc.Assembly.HandlingOverlapping")
                        : j.Status == ChildJobStatus.CompletedReported ? SR.Get("AppSvc.Assembly.HandlingCompleted") : SR.Get("AppSvc.Assembly.HandlingVerifyAbnormal");
                int logicalSequence = LogicalSequence(j);
                // The N format has no hyphens, so this takes the first 8 hex digits; sequence 7
                // becomes 00007.
                string batchShortId = snapshot.Batch.Id.ToString("N")[..8];
                string segmentCode = $"{batchShortId}-{j.Sequence:D5}";
                string file = sources[j.SourceId].FileName;
                string set = j.Unit is null || j.Unit.Mode == PrintGroupingMode.WholeDocument
                    ? SR.Get("AppSvc.Assembly.UnitWholeDocument")
                    : j.Unit.Mode == PrintGroupingMode.IndependentPages
                        ? SR.Get("AppSvc.Assembly.UnitIndependentPages")
                        : SR.Format("AppSvc.Assembly.UnitPagesPerSet", j.Unit.Start, j.Unit.End);
                string pages = $"{j.PageStart}-{j.PageEnd}";
                // The copy range is inclusive: a start of 3 with a count of 2 gives 3-4.
                string copies = $"{j.CopyStart}-{j.CopyStart + j.CopyCount - 1}";
                int blank = j.Unit?.BlankPagesAfter ?? 0;
                string printer = physicalPrinter is null
                    ? SR.Get("AppSvc.Assembly.PrinterUnassigned")
                    : attempt?.WindowsJobId is null ? SR.Format("AppSvc.Assembly.PrinterAssignedOnly", physicalPrinter) : physicalPrinter;
                string note = handling + (j.SeparatorPageCount > 0 ? SR.Format("AppSvc.Assembly.SeparatorExtraNote", j.SeparatorPageCount) : "");
                // A row needs checking only when coverage is not exact and the job either overlaps
                // or is not Completed.
                return new AssemblyManifestRow(
                    logicalSequence, segmentCode, j.Id, file, set, pages, copies, blank,
                    printer, state, note, !coverage.IsExact && (j.Status != ChildJobStatus.CompletedReported || overlaps), selected,
                    j.SeparatorPageCount);
            }).ToArray();
        bool review = !coverage.IsExact;
        return new AssemblyManifest(snapshot.Batch.Id, snapshot.Batch.Name, true, review,
            SR.Get("AppSvc.Assembly.ManifestInstructions") + (coverage.Error is null ? "" : SR.Format("AppSvc.Assembly.ManifestBlockerSuffix", coverage.Error)), rows, coverage.Version, null);
    }
}
