/*
 * Defines immutable records for an imported print source, whose validation rejects bad page counts
 * or hashes, and a print batch, whose factory starts a draft with no printers and zero totals.
 */
namespace PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

public sealed record PrintSource(Guid Id, Guid BatchId, string OriginalPath, string ArchivePath, string FileName, DocumentFormat Format, int PageCount, string Sha256, bool IsProtected, SourceOriginEvidence? Origin = null)
{
    public void Validate()
    {
        // Zero fails too. The checks run in order, so only the first failure is reported.
        if (PageCount <= 0) throw new DomainValidationException(SR.Get("Domain.Models.PageCountPositive"));
        if (string.IsNullOrWhiteSpace(Sha256)) throw new DomainValidationException(SR.Get("Domain.Models.SourceHashRequired"));
    }
}

public sealed record PrintBatch(Guid Id, string Name, BatchStatus Status, DateTimeOffset CreatedAtUtc, DateTimeOffset? FrozenAtUtc, IReadOnlyList<string> PrinterPool, int TotalPages, int TotalCopies, IReadOnlyDictionary<string, string>? PrinterCapabilityHashes = null)
{
    /// <summary>
    /// A name like "  Q3  " is stored as "Q3"; a null name throws.
    /// </summary>
    public static PrintBatch CreateDraft(string name, DateTimeOffset now) => new(Guid.NewGuid(), name.Trim(), BatchStatus.Draft, now, null, Array.Empty<string>(), 0, 0, new Dictionary<string, string>());
    public IReadOnlyDictionary<string, string> FrozenCapabilityHashes
    {
        get
        {
            // Readers never get null; each such read builds a new empty map.
            return PrinterCapabilityHashes ?? new Dictionary<string, string>();
        }
    }
}
