/*
 * Decides whether a batch's completed child jobs, including reprints, cover every page and copy
 * exactly once. Replacement chains are rebuilt from ReplacementLinked events, and the selection
 * comes from the argument, else the latest recorded selection, else all planned jobs. Rule
 * failures return an invalid AssemblyCoverage with a message, while corrupt event records throw.
 */
using System.Text.Json;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
namespace PrintSplitter.Application;

public static class AssemblyCoverageValidator
{
    /// <summary>
    /// Returns the selection with the highest Version, or null when none was recorded. An
    /// unreadable record throws even if it is not the latest.
    /// </summary>
    public static AssemblySelection? LatestSelection(BatchSnapshot snapshot)=>snapshot.Events.Where(e=>e.EventType=="AssemblySelectionChanged").Select(e=>JsonSerializer.Deserialize<AssemblySelection>(e.Message)??throw new DomainValidationException(SR.Get("AppSvc.Assembly.SelectionRecordCorrupted"))).OrderByDescending(s=>s.Version).FirstOrDefault();
    public static AssemblyCoverage Check(BatchSnapshot snapshot,IReadOnlyList<Guid>? requested=null)
    {
        Dictionary<Guid,PrintChildJob>jobs=snapshot.ChildJobs.ToDictionary(j=>j.Id);
        ReplacementLink[] links=snapshot.Events.Where(e=>e.EventType=="ReplacementLinked").Select(e=>JsonSerializer.Deserialize<ReplacementLink>(e.Message)??throw new DomainValidationException(SR.Get("AppSvc.Assembly.ReplacementLinkCorrupted"))).ToArray();
        // Parents maps each replacement to its original; both jobs must exist, and a job may
        // replace only one original.
        Dictionary<Guid,Guid>parents=new(); foreach(var link in links)if(!jobs.ContainsKey(link.OriginalChildJobId)||!jobs.ContainsKey(link.ReplacementChildJobId)||!parents.TryAdd(link.ReplacementChildJobId,link.OriginalChildJobId))throw new DomainValidationException(SR.Get("AppSvc.Assembly.ReplacementLinkMissingOrDup"));
        // Follows the parent chain to the planned job, so if C replaces B and B replaces A, the
        // root is A. Revisiting an id means a cycle.
        static Guid FindRoot(Guid id,Dictionary<Guid,Guid>p){HashSet<Guid>seen=new();while(p.TryGetValue(id,out Guid parent)){if(!seen.Add(id))throw new DomainValidationException(SR.Get("AppSvc.Assembly.ReplacementCycle"));id=parent;}return id;}
        var latest=LatestSelection(snapshot);
        // Planned jobs are the roots, meaning jobs that replace nothing.
        PrintChildJob[] planned=jobs.Values.Where(j=>!parents.ContainsKey(j.Id)).ToArray();IReadOnlyList<Guid>selectedIds=requested??latest?.ChildJobIds??planned.Select(j=>j.Id).ToArray();
        var selected=selectedIds.ToHashSet();if(selectedIds.Count==0||selected.Count!=selectedIds.Count||selectedIds.Any(id=>!jobs.ContainsKey(id)))return Invalid(SR.Get("AppSvc.Assembly.SelectUniqueExisting"));
        // Every job, selected or not, must stay inside its root's source, settings, unit, pages
        // and copy range. Long arithmetic keeps copy ends from overflowing.
        foreach(var job in jobs.Values){var rootJob=jobs[FindRoot(job.Id,parents)];if(job.PageStart<1||job.PageEnd<job.PageStart||job.CopyStart<1||job.CopyCount<1||job.SourceId!=rootJob.SourceId||job.Settings!=rootJob.Settings||job.Unit!=rootJob.Unit||job.PageStart<rootJob.PageStart||job.PageEnd>rootJob.PageEnd||job.CopyStart<rootJob.CopyStart||(long)job.CopyStart+job.CopyCount>(long)rootJob.CopyStart+rootJob.CopyCount)return Invalid(SR.Get("AppSvc.Assembly.ReplacementOutOfScope"));}
        // Two planned jobs on one source may not share both pages and copies; repeated work must
        // be linked as a replacement.
        for(int i=0;i<planned.Length;i++)for(int j=i+1;j<planned.Length;j++)if(planned[i].SourceId==planned[j].SourceId&&Overlaps(planned[i],planned[j]))return Invalid(SR.Get("AppSvc.Assembly.OverlappingWithoutLink"));
        // With reprints present, defaulting to all planned jobs would be ambiguous, so a selection
        // is required.
        if(parents.Count>0&&latest is null&&requested is null)return Invalid(SR.Get("AppSvc.Assembly.ReprintRequiresExplicitSelection"));
        if(selected.Any(id=>jobs[id].Status!=ChildJobStatus.CompletedReported))return Invalid(SR.Get("AppSvc.Assembly.SelectedNotCompleted"));
        // Any job ranked below CompletedReported blocks the check, even if it was not selected.
        if(jobs.Values.Any(j=>j.Status<ChildJobStatus.CompletedReported))return Invalid(SR.Get("AppSvc.Assembly.PendingOrRunningBlocksReview"));
        foreach(var root in planned)
        {
            PrintChildJob[] rootJobs=selected.Select(id=>jobs[id]).Where(j=>FindRoot(j.Id,parents)==root.Id).ToArray();
            // The set of covering jobs is constant between consecutive boundaries. Root pages 1–10
            // with a reprint of 4–6 give boundaries 1, 4, 7, 11 and segments 1–3, 4–6 and 7–10.
            long[] boundaries=rootJobs.SelectMany(j=>new long[]{j.PageStart,j.PageEnd+1}).Append(root.PageStart).Append(root.PageEnd+1).Distinct().Order().ToArray();
            // Copies must chain from the root's CopyStart. For root copies 1–3, an original
            // covering copy 1 and a reprint with CopyStart 2 and CopyCount 2 give expected values
            // 1, 2, 4. Selecting both the original and a full reprint fails here.
            for(int b=0;b<boundaries.Length-1;b++){long expected=root.CopyStart;foreach(var j in rootJobs.Where(j=>j.PageStart<=boundaries[b]&&j.PageEnd>=boundaries[b]).OrderBy(j=>j.CopyStart)){if(j.CopyStart!=expected)return Invalid(SR.Get("AppSvc.Assembly.CoverageGapOrDuplicate"));expected+=j.CopyCount;}
                // A segment with no covering job leaves expected at CopyStart, which fails because
                // CopyCount is at least 1.
                if(expected!=root.CopyStart+(long)root.CopyCount)return Invalid(SR.Get("AppSvc.Assembly.CoverageIncomplete"));}
        }
        return new AssemblyCoverage(true,null,selected,latest?.Version??0);
        AssemblyCoverage Invalid(string message)=>new(false,message,selected,latest?.Version??0);
    }
    /// <summary>
    /// Page ranges are inclusive and copy ranges half-open, so jobs overlap only when both ranges
    /// intersect.
    /// </summary>
    private static bool Overlaps(PrintChildJob a,PrintChildJob b)=>a.PageStart<=b.PageEnd&&b.PageStart<=a.PageEnd&&a.CopyStart<(long)b.CopyStart+b.CopyCount&&b.CopyStart<(long)a.CopyStart+a.CopyCount;
}
