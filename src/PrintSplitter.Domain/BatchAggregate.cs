/*
 * Holds the split limits a planner checks and turns a child job into separator label text and a
 * tracking payload. SplitPolicy.Validate must be called explicitly, while SeparatorContent.FromJob
 * runs the separator option checks before it builds any strings.
 */
namespace PrintSplitter.Domain;

public sealed record SplitPolicy(
    int MaxCopiesPerChild = 25,
    int SoftMaxPagesPerChild = 150,
    bool IncludeSeparator = false)
{
    /// <summary>
    /// Throws on the first limit that is out of range, checking copies before pages; the defaults
    /// 25 and 150 both pass.
    /// </summary>
    public void Validate()
    {
        if (MaxCopiesPerChild is < 20 or > 50) throw new DomainValidationException(Localization.SR.Get("Domain.SplitPlanner.CopiesRange"));
        if (SoftMaxPagesPerChild is < 100 or > 200) throw new DomainValidationException(Localization.SR.Get("Domain.SplitPlanner.PagesRange"));
    }
}

public sealed record SeparatorContent(
    string BatchCode,
    string SegmentCode,
    string Pages,
    string Copies,
    string OfflinePayload)
{
    public static void Validate(PrintSettings settings, int copies)
    {
        // Separator pages must never inherit job-specific finishing/media.
        if (settings.Finishing != FinishingMode.None || !string.IsNullOrWhiteSpace(settings.MediaType))
            throw new DomainValidationException(Localization.SR.Get("Domain.Separator.IncompatibleOptions"));
        // A single-copy separator passes without collation, but two or more copies need Collate
        // set.
        if (copies > 1 && !settings.Collate)
            throw new DomainValidationException(Localization.SR.Get("Domain.Separator.RequiresCollate"));
    }

    public static SeparatorContent FromJob(PrintChildJob job)
    {
        Validate(job.Settings, job.CopyCount);
        var batch = job.BatchId.ToString("N")[..8];
        var segment = $"{batch}-{job.Sequence:D5}";
        // checked makes an overflowing copy end throw instead of wrapping; CopyStart 26 with
        // CopyCount 25 gives the range 26-50.
        var payload = $"PS1|{job.BatchId:N}|{job.Id:N}|{job.Sequence}|{job.PageStart}-{job.PageEnd}|{job.CopyStart}-{checked(job.CopyStart + job.CopyCount - 1)}";
        return new(batch, segment, $"{job.PageStart}-{job.PageEnd}", $"{job.CopyStart}-{checked(job.CopyStart + job.CopyCount - 1)}", payload);
    }
}
