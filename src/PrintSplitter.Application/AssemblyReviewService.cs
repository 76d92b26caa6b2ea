/*
 * Records an operator's review of a batch's assembly through the store, passing along the
 * fingerprint the operator saw. Fingerprint hashes the batch id, selection version and rows with
 * SHA-256 into hex, so any change to a row or to the version alters it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PrintSplitter.Application;

public sealed class AssemblyReviewService
{
    readonly IPrintStore _store;
    public AssemblyReviewService(IPrintStore store) => _store = store;

    public static string Fingerprint(AssemblyManifest manifest) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            manifest.BatchId,
            manifest.SelectionVersion,
            manifest.Rows
        })));

    public async Task ConfirmAsync(Guid batchId, string expectedFingerprint, string reason, CancellationToken ct = default)
    {
        // A confirm needs a reason that is not blank and at most 1000 characters; it sends a null
        // selection and the trimmed reason.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 1000)
            throw new Domain.DomainValidationException(Domain.Localization.SR.Get("AppSvc.Assembly.ReviewReasonRequired"));
        await _store.ApplyAssemblyReviewAsync(batchId, expectedFingerprint, null, reason.Trim(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the chosen child job ids and the reason to the store as given.
    /// </summary>
    public Task SelectAsync(Guid batchId, string expectedFingerprint, IReadOnlyList<Guid> selectedIds,
        string reason, CancellationToken ct = default)
        => _store.ApplyAssemblyReviewAsync(batchId, expectedFingerprint, selectedIds, reason, ct);
}
