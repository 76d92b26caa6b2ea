/*
 * Copies batch source files into the batch folder. PDF and common image formats go under "sources"
 * and Office snapshots go under "originals", and each stored copy is checked by SHA-256 against
 * what was read. For Office files, the live original is rehashed first and must still equal the
 * hash recorded at preview time before its snapshot is copied. Stored copies can be rechecked
 * later against an expected hex hash, and the Office path uses that same check to confirm its
 * result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Infrastructure;

public sealed class SourceArchive : ISourceArchive
{
    private readonly AppPaths _paths;
    public SourceArchive(AppPaths paths) { _paths = paths; }

    public async Task<ArchivedSource> ArchiveAsync(Guid batchId, Guid sourceId, string originalPath, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(originalPath);
        if (!File.Exists(fullPath)) throw new FileNotFoundException(SR.Get("Infra.SourceArchive.FileNotFound"), fullPath);
        // The extension is checked before any folder is created, so an unsupported type creates
        // nothing on disk.
        var format = ParseFormat(Path.GetExtension(fullPath));
        var directory = Path.Combine(_paths.BatchesDirectory, batchId.ToString("D"), "sources");
        Directory.CreateDirectory(directory);
        // The stored name is the source id followed by the lower-cased extension, so "Scan.PDF"
        // ends in ".pdf". FileMode.CreateNew makes a second archive under the same id throw
        // instead of overwriting.
        var archive = Path.Combine(directory, $"{sourceId:D}{Path.GetExtension(fullPath).ToLowerInvariant()}");
        await using var input = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 128, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 128, FileOptions.Asynchronous | FileOptions.SequentialScan))
        { await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false); await output.FlushAsync(cancellationToken).ConfigureAwait(false); }
        // The copy left the input at its end, so it is rewound and the same open source stream is
        // read a second time for its hash.
        input.Position = 0;
        var sourceHash = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false));
        // The archive is reopened and hashed on its own, so the comparison covers the bytes that
        // reached disk, not the bytes that were written.
        await using var archived = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 1024*128, FileOptions.Asynchronous);
        var archiveHash = Convert.ToHexString(await SHA256.HashDataAsync(archived, cancellationToken).ConfigureAwait(false));
        // Both hex strings are decoded back to bytes for a constant-time comparison, and any
        // difference throws.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(sourceHash), Convert.FromHexString(archiveHash))) throw new IOException(SR.Get("Infra.SourceArchive.HashMismatch"));
        // The recorded size comes from the archived copy, which equals the source once the hashes
        // agree.
        return new ArchivedSource(fullPath, archive, Path.GetFileName(fullPath), format, archiveHash, archived.Length);
    }

    public async Task<bool> VerifyAsync(string archivePath, string expectedSha256, CancellationToken cancellationToken = default)
    {
        // A missing file, or expected text that is not 64 characters, returns false without
        // opening anything.
        if (!File.Exists(archivePath) || expectedSha256.Length != 64) return false;
        await using var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 128, FileOptions.Asynchronous);
        var actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Non-hex characters make FromHexString throw, and that is turned into false here. Hex
        // case does not matter.
        byte[] expected; try { expected = Convert.FromHexString(expectedSha256); } catch (FormatException) { return false; }
        return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Matching ignores case, so ".JPEG" maps to Jpeg. Any other extension, including an empty one,
    /// throws DomainValidationException.
    /// </summary>
    private static DocumentFormat ParseFormat(string extension) => extension.ToLowerInvariant() switch
    {
        ".pdf" => DocumentFormat.Pdf, ".png" => DocumentFormat.Png, ".jpg" or ".jpeg" => DocumentFormat.Jpeg,
        ".bmp" => DocumentFormat.Bmp, ".tif" or ".tiff" => DocumentFormat.Tiff, _ => throw new DomainValidationException(SR.Format("Infra.SourceArchive.UnsupportedType", extension))
    };
    /// <summary>Copies an immutable Office-compatible OPC ZIP evidence package into batch originals with streaming hash proof. It does not inspect or transform document story bytes.</summary>
    public async Task<SourceOriginEvidence> ArchiveOriginAsync(Guid batchId, SourceOriginEvidence origin, CancellationToken cancellationToken = default)
    {
        var hashText = origin.OriginalSha256.ToUpperInvariant();
        // The recorded hash must be exactly 64 hex characters, and upper-casing first makes the
        // check the same for either case.
        if (hashText.Length!=64 || hashText.Any(c=>!Uri.IsHexDigit(c))) throw new InvalidDataException(SR.Get("Infra.SourceArchive.InvalidOriginHash"));
        var ext = Path.GetExtension(origin.OriginalSnapshotPath).ToLowerInvariant();
        if (ext is not (".docx" or ".xlsx" or ".pptx")) throw new InvalidDataException(SR.Get("Infra.SourceArchive.InvalidOriginFormat"));
        // The live original is rehashed, and if it is missing or no longer matches the preview
        // hash, the request is refused.
        if (!await HashMatchesSharedAsync(origin.OriginalPath, origin.OriginalSha256, cancellationToken).ConfigureAwait(false)) throw new InvalidDataException(SR.Get("Infra.SourceArchive.OfficeChangedAfterPreview"));
        var directory = Path.Combine(_paths.BatchesDirectory, batchId.ToString("D"), "originals"); Directory.CreateDirectory(directory);
        // Naming the copy by its hash means two sources with identical content in one batch share
        // one stored file.
        var target=Path.Combine(directory,origin.OriginalSha256.ToUpperInvariant()+ext);
        await using (var input = await VerifiedReadLease.OpenAsync(origin.OriginalSnapshotPath, origin.OriginalSha256, null, cancellationToken).ConfigureAwait(false))
        {
            // An existing target is reused without copying, and the verification below still
            // rehashes it, so a file with other content fails.
            if(!File.Exists(target)){ await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous); await input.CopyToAsync(output,cancellationToken).ConfigureAwait(false);}
            if(!await VerifyAsync(target,origin.OriginalSha256,cancellationToken).ConfigureAwait(false)) throw new InvalidDataException(SR.Get("Infra.SourceArchive.OfficeArchiveCheckFailed"));
            // The returned evidence is a copy in which only the snapshot path is changed, now
            // pointing at the archived file.
            return origin with { OriginalSnapshotPath = target };
        }
    }
    /// <summary>
    /// Sharing read, write and delete lets the hash be taken while another program still has the
    /// original open, and the comparison ignores hex case.
    /// </summary>
    private static async Task<bool> HashMatchesSharedAsync(string path,string expected,CancellationToken ct)
    { if(!File.Exists(path))return false; await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete,65536,FileOptions.Asynchronous); var hash=await SHA256.HashDataAsync(stream,ct).ConfigureAwait(false); return Convert.ToHexString(hash).Equals(expected,StringComparison.OrdinalIgnoreCase); }
}
