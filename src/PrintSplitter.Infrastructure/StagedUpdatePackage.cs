/*
 * Holds a downloaded update package on disk while it is verified. UpdatePackageContentVerifier
 * checks a stream's length and SHA-256 against the offer. StagedUpdatePackage copies the verified
 * bytes into a new file under the staging directory, keeps a handle on it that lets others read
 * but not write or delete, checks the file's content again on demand, and deletes it on Dispose.
 */
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using PrintSplitter.Application;
using PrintSplitter.Domain;

namespace PrintSplitter.Infrastructure;

public static class UpdatePackageContentVerifier
{
    /// <summary>Reads the stream from its start; any difference in length or hash throws.</summary>
    public static async Task VerifyAsync(Stream content, long expectedBytes, string expectedSha256, CancellationToken ct = default)
    {
        if (expectedBytes <= 0 || expectedSha256 is not { Length: 64 } || !expectedSha256.All(Uri.IsHexDigit))
            throw Invalid();
        content.Position = 0;
        if (content.Length != expectedBytes) throw Invalid();
        var actual = await SHA256.HashDataAsync(content, ct).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expectedSha256)))
            throw Invalid();
    }

    internal static DomainValidationException Invalid() => new("UPDATE_PACKAGE_CONTENT_INVALID");
}

public sealed class StagedUpdatePackage : IDisposable
{
    private StagedUpdatePackage(string filePath, SafeFileHandle handle, ControlledUpdateOffer offer)
    {
        FilePath = filePath;
        Handle = handle;
        Offer = offer;
    }

    public string FilePath { get; }
    public SafeFileHandle Handle { get; }
    public ControlledUpdateOffer Offer { get; }

    /// <summary>
    /// Writes the package to &lt;candidate id&gt;.&lt;random&gt;.msi or .exe (for a setup package) in the
    /// directory and checks the written file against the offer.
    /// </summary>
    public static async Task<StagedUpdatePackage> CreateAsync(string directory, Stream content, ControlledUpdateOffer offer,
        CancellationToken ct = default)
    {
        var extension = offer.PackageKind switch { "msi" => ".msi", "setup" => ".exe", _ => throw UpdatePackageContentVerifier.Invalid() };
        await UpdatePackageContentVerifier.VerifyAsync(content, offer.ArtifactBytes, offer.ArtifactSha256, ct).ConfigureAwait(false);
        var path = Path.Combine(Path.GetFullPath(directory), $"{offer.CandidateId:N}.{Guid.NewGuid():N}{extension}");
        var handle = File.OpenHandle(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
        var package = new StagedUpdatePackage(path, handle, offer);
        try
        {
            content.Position = 0;
            await using (var output = package.Open(FileAccess.Write))
            {
                await content.CopyToAsync(output, ct).ConfigureAwait(false);
                output.Flush(true);
            }
            await package.RevalidateContentAsync(ct).ConfigureAwait(false);
            return package;
        }
        catch
        {
            package.Dispose();
            throw;
        }
    }

    /// <summary>Hashes the staged file through the held handle and compares it with the offer.</summary>
    public async Task RevalidateContentAsync(CancellationToken ct = default)
    {
        await using var stream = Open(FileAccess.Read);
        await UpdatePackageContentVerifier.VerifyAsync(stream, Offer.ArtifactBytes, Offer.ArtifactSha256, ct).ConfigureAwait(false);
    }

    /// <summary>A stream over the held handle that leaves the handle open when it is disposed.</summary>
    private FileStream Open(FileAccess access) =>
        new(new SafeFileHandle(Handle.DangerousGetHandle(), ownsHandle: false), access, 1, false);

    public void Dispose()
    {
        Handle.Dispose();
        File.Delete(FilePath);
    }
}
