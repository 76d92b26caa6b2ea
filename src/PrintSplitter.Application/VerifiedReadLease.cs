/*
 * Opens a file for reading only after its length, when given, and its SHA-256 digest both match,
 * then returns the stream rewound to the start. FileShare.Read keeps writers out while the caller
 * holds the stream.
 */
using System.IO;
using System.Security.Cryptography;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application;

public static class VerifiedReadLease
{
    public static async Task<FileStream> OpenAsync(
        string path, string sha256, long? length = null, CancellationToken cancellationToken = default)
    {
        var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, useAsync: true);
        try
        {
            if (length is not null && stream.Length != length.Value)
                throw new InvalidDataException(SR.Get("AppSvc.ReadLease.LengthFailed"));
            var expected = Convert.FromHexString(sha256);
            var actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // A digest that is not 32 bytes fails like a mismatch, and the comparison runs in
            // constant time.
            if (expected.Length != 32 || !CryptographicOperations.FixedTimeEquals(actual, expected))
                throw new InvalidDataException(SR.Get("AppSvc.ReadLease.Sha256Failed"));
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // On any failure, including bad hex or cancellation, the stream is disposed before the
            // exception is rethrown.
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
