/*
 * Keeps one field-test consent record per root under a FieldTests folder, encrypted with Windows
 * DPAPI for the current user. AcceptAsync and WithdrawAsync take an exclusive lock file. Save then
 * writes a fresh encrypted copy to a temporary file and moves it over consent.dpapi, so readers
 * see either the old or the new whole file. Every path used is first walked by CheckPath, which
 * rejects reparse points. ReadAsync returns null when no record exists yet.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

public sealed class WindowsProtectedFieldTestConsentStore(string root) : IFieldTestConsentStore
{
    /// <summary>
    /// Passed as additional entropy to every Protect and Unprotect call, so records protected with
    /// a different value cannot be unprotected here.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PrintSplitter.FieldTestConsent.v1");
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4
    };
    private readonly string _directory = Path.Combine(Path.GetFullPath(root), "FieldTests");

    private string StatePath => Path.Combine(_directory, "consent.dpapi");

    public async Task<FieldTestConsentState?> ReadAsync(CancellationToken ct = default)
    {
        CheckPath(StatePath);
        try
        {
            await using var file = new FileStream(StatePath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 4096, FileOptions.Asynchronous);
            // Files outside 1 to 4096 bytes are rejected before decryption, which also bounds the
            // buffer allocation.
            if (file.Length < 1 || file.Length > 4096)
                throw new CryptographicException("FIELD_TEST_CONSENT_INVALID");
            var encrypted = new byte[(int)file.Length];
            await file.ReadExactlyAsync(encrypted, ct);
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var state = JsonSerializer.Deserialize<FieldTestConsentState>(plain, Json);
                // A schema version other than 1, an empty revision or an invalid binding rejects
                // the whole record rather than using part of it. The decrypted bytes are zeroed
                // either way.
                if (state is null || state.SchemaVersion != 1 || state.Revision == Guid.Empty)
                    throw new CryptographicException("FIELD_TEST_CONSENT_INVALID");
                if (state.Binding is not null) _ = FieldTestOutboxContract.Validate(state.Binding);
                return state;
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    public async Task<FieldTestConsentState> AcceptAsync(string deviceHash, Guid grantId, string version,
        Guid? expectedRevision, CancellationToken ct = default)
    {
        var binding = FieldTestOutboxContract.Validate(new FieldTestOutboxBinding(deviceHash, grantId, version, Guid.NewGuid()));
        using var guard = Lock();
        var current = await ReadAsync(ct);
        // The caller passes the revision it last read, or null when none existed. Since null
        // equals null, the first accept needs null, and a stale revision throws CHANGED without
        // writing.
        if (current?.Revision != expectedRevision) throw new InvalidOperationException("FIELD_TEST_CONSENT_CHANGED");
        var state = new FieldTestConsentState(1, Guid.NewGuid(), binding);
        await Save(state, ct);
        return state;
    }

    public async Task WithdrawAsync(CancellationToken ct = default)
    {
        using var guard = Lock();
        await Save(new FieldTestConsentState(1, Guid.NewGuid()), ct);
    }

    /// <summary>
    /// Opening consent.lock with FileShare.None throws while another handle holds it, so a
    /// concurrent accept or withdraw fails instead of waiting. The directory is checked again after
    /// creation in case a link now stands there.
    /// </summary>
    private FileStream Lock()
    {
        CheckPath(_directory);
        Directory.CreateDirectory(_directory);
        CheckPath(_directory);
        var path = Path.Combine(_directory, "consent.lock");
        CheckPath(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private async Task Save(FieldTestConsentState state, CancellationToken ct)
    {
        CheckPath(StatePath);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        byte[] encrypted;
        try { encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        var temp = Path.Combine(_directory, "consent-" + Guid.NewGuid().ToString("N") + ".tmp");
        CheckPath(temp);
        await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await file.WriteAsync(encrypted, ct);
            file.Flush(flushToDisk: true);
        }
        // Cancellation is checked before the move, so a cancelled save leaves the previous record
        // in place.
        ct.ThrowIfCancellationRequested();
        CheckPath(StatePath);
        File.Move(temp, StatePath, overwrite: true);
    }

    private static void CheckPath(string path)
    {
        // Missing components are skipped, so the check works for files and folders not yet
        // created. Any existing reparse point on the way to the root throws.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("FIELD_TEST_CONSENT_LINK_REJECTED"); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
}
