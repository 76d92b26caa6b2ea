/*
 * A store for native print completion evidence: each record is saved on its own, and the most
 * recent records are read back, up to maximumCount, which defaults to 100.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public interface INativePrintEvidenceStore
{
    Task SaveAsync(NativePrintCompletionEvidence evidence, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NativePrintCompletionEvidence>> ReadLatestAsync(
        int maximumCount = 100,
        CancellationToken cancellationToken = default);
}
