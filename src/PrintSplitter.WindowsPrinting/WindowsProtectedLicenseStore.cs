/*
 * Keeps one DPAPI-protected JSON licence state in an Activation folder under the data root, bound
 * to the device hash through both the entropy and Validate. Reads decrypt under a semaphore shared
 * by every instance on the same folder, then overlay two side files: a consent-withdrawal flag
 * holding a Guid generation, and per-lease denial flags. Writes take an exclusive license.lock
 * handle, re-read the current state, enforce revision, epoch, consent and clock ordering, then
 * stage a pending file and swap it in under the semaphore. Online writes and recovery compare a
 * content token captured earlier with a fresh one. Every touched path is rejected if any component
 * is a reparse point.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.WindowsPrinting;

[SupportedOSPlatform("windows")]
public sealed class WindowsProtectedLicenseStore : IProtectedLicenseStore
{
    /// <summary>
    /// The 64 gates are static, so every instance in the process on the same folder lands on the
    /// same gate, while unrelated folders that happen to collide merely serialize.
    /// </summary>
    private static readonly SemaphoreSlim[] SnapshotGates = Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    private readonly SemaphoreSlim _snapshotGate;
    private readonly string _directory, _deviceHash;
    private readonly byte[] _entropy;
    public WindowsProtectedLicenseStore(string dataRoot, string deviceKeyHash)
    {
        // The device hash must be exactly 64 hex characters, in either letter case.
        if (deviceKeyHash.Length != 64 || !deviceKeyHash.All(Uri.IsHexDigit)) throw new ArgumentException(SR.Get("WinPrint.License.InvalidDeviceId"), nameof(deviceKeyHash));
        _directory = Path.Combine(Path.GetFullPath(dataRoot), "Activation"); _deviceHash = deviceKeyHash;
        // The uint casts keep a negative hash from giving a negative index: any hash modulo 64
        // gives 0..63. Because the comparer ignores case, two paths that differ only in case share
        // a gate.
        _snapshotGate = SnapshotGates[(int)((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(_directory) % (uint)SnapshotGates.Length)];
        // Mixing the device hash into the entropy means ciphertext protected under a different
        // hash fails to unprotect here.
        _entropy = Encoding.UTF8.GetBytes("PrintSplitter.LicenseState.v1:" + deviceKeyHash);
    }
    /// <summary>
    /// The gate keeps a read from overlapping the File.Move in PersistAsync, so a read sees either
    /// the old file or the new one. A missing state is a FileNotFoundException, which the callers
    /// read as not activated.
    /// </summary>
    public async Task<ProtectedLicenseState> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _snapshotGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ReadSnapshotAsync(cancellationToken).ConfigureAwait(false) ?? throw new FileNotFoundException("LICENSE_STATE_MISSING"); }
        finally { _snapshotGate.Release(); }
    }
    private async Task<ProtectedLicenseState?> ReadSnapshotAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(_directory, "license.dpapi"); CheckLinks(path);
        byte[]? cipher;
        try
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
            // Sizes from 1 to 65536 bytes are accepted; an empty file counts as corrupt rather
            // than absent, so only a missing file or directory yields null.
            var length = file.Length; if (length is < 1 or > 65536) throw new CryptographicException(SR.Get("WinPrint.License.Corrupted")); cipher = new byte[(int)length]; await file.ReadExactlyAsync(cipher, cancellationToken).ConfigureAwait(false);
        }
        catch(DirectoryNotFoundException) { return null; } catch(FileNotFoundException) { return null; }
        var plain = ProtectedData.Unprotect(cipher,_entropy,DataProtectionScope.CurrentUser);
        try
        {
            // The plaintext is zeroed in the finally block whether deserialization succeeds or
            // throws.
            var state = JsonSerializer.Deserialize<ProtectedLicenseState>(plain) ?? throw new CryptographicException(SR.Get("WinPrint.License.Empty"));
            // A denial flag for this lease's hash forces ServerDenied to true, whatever the
            // encrypted state stored.
            Validate(state); var denial=DenialPath(state.Lease); CheckLinks(denial); if(HasDenialMarker(denial)) state=state with{ServerDenied=true};
            // With no flag file the generation is Guid.Empty. Example: after a withdrawal writes a
            // new Guid, a state still holding Empty reads back with DiagnosticConsent false.
            return state.ConsentGeneration==ReadConsentGeneration()?state:state with{DiagnosticConsent=false};
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    public async Task WriteAsync(ProtectedLicenseState state,long? expectedRevision,CancellationToken cancellationToken=default)
        => await WriteCoreAsync(state,expectedRevision,null,cancellationToken).ConfigureAwait(false);
    public async Task WriteVerifiedOnlineAsync(OnlineLicenseWriteReceipt receipt,LicenseContentToken expected,CancellationToken cancellationToken=default)
    {
        // The receipt is single-use. A second TryConsume fails, and the receipt's consent
        // generation must equal the one in the token captured before going online.
        if(!receipt.TryConsume()||receipt.State.ConsentGeneration!=expected.ConsentGeneration) throw new CryptographicException(SR.Get("WinPrint.License.OnlineConsentTokenInvalid"));
        await WriteCoreAsync(receipt.State,receipt.ExpectedRevision,expected,cancellationToken).ConfigureAwait(false);
    }
    private async Task WriteCoreAsync(ProtectedLicenseState state,long? expectedRevision,LicenseContentToken? onlineToken,CancellationToken cancellationToken)
    {
        // The links are checked both before and after CreateDirectory, so a reparse point present
        // at the folder after creation is also caught.
        Validate(state); cancellationToken.ThrowIfCancellationRequested(); CheckLinks(_directory); Directory.CreateDirectory(_directory); CheckLinks(_directory);
        var path=Path.Combine(_directory,"license.dpapi"); var lockPath=Path.Combine(_directory,"license.lock"); CheckLinks(path); CheckLinks(lockPath);
        // With FileShare.None, a second writer in any process fails to open the lock and throws
        // instead of waiting, while this handle stays open until the method ends.
        await using var guard=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Any change to the ciphertext or to the consent flag since the token was captured aborts
        // the online write.
        if(onlineToken!=null&&await CaptureContentTokenAsync(cancellationToken).ConfigureAwait(false)!=onlineToken) throw new InvalidOperationException(SR.Get("WinPrint.License.StateChangedOnline"));
        // With no existing file, only a creation is allowed: expectedRevision null and Revision 1.
        if(File.Exists(path))
        {
            var current=await ReadAsync(cancellationToken).ConfigureAwait(false)!;
            // Example: a current revision of 7 needs expectedRevision 7 and a new Revision of 8.
            // The recovery epoch must not change. Offline writes keep the consent generation and
            // cannot turn consent back on. A denial clears only with a different lease carrying a
            // strictly newer signed time. Neither high-water mark nor the signed time may go
            // backwards. At an equal signed time, the wall high-water (falling back to
            // HighWaterUtc) may not drop. A pending revalidation clears only with a newer signed
            // time.
            if(expectedRevision!=current!.Revision || state.Revision!=checked(current.Revision+1L) || state.RecoveryEpoch!=current.RecoveryEpoch
                || (onlineToken==null&&(state.ConsentGeneration!=current.ConsentGeneration || (!current.DiagnosticConsent&&state.DiagnosticConsent)))
                || (current.ServerDenied && !state.ServerDenied && (state.Lease==current.Lease || state.Clock.SignedServerUtc <= current.Clock.SignedServerUtc))
                || state.Clock.HighWaterUtc < current.Clock.HighWaterUtc || state.Clock.SignedServerUtc < current.Clock.SignedServerUtc
                || (state.Clock.SignedServerUtc == current.Clock.SignedServerUtc && (state.Clock.WallHighWaterUtc ?? state.Clock.HighWaterUtc) < (current.Clock.WallHighWaterUtc??current.Clock.HighWaterUtc))
                || (current.Clock.RevalidationRequired && !state.Clock.RevalidationRequired && state.Clock.SignedServerUtc <= current.Clock.SignedServerUtc))
                throw new InvalidOperationException(SR.Get("WinPrint.License.StateChangedOrClockRollback"));
        }
        else if(expectedRevision!=null||state.Revision!=1) throw new InvalidOperationException(SR.Get("WinPrint.License.MissingRequireOnline"));
        // A withdrawal changes the flag but not the stored generation, so offline writes fail here
        // until an online write stores the flag's generation.
        if(onlineToken==null && state.ConsentGeneration!=ReadConsentGeneration()) throw new InvalidOperationException(SR.Get("WinPrint.License.ConsentRevokeRequiresOnline"));
        await PersistAsync(state,path,cancellationToken).ConfigureAwait(false);
    }
    private async Task PersistAsync(ProtectedLicenseState state,string path,CancellationToken cancellationToken)
    {
        var plain=JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] protectedBytes;
        try
        {
            // The limit applies to the plaintext. The plaintext is zeroed as soon as protection
            // finishes or fails.
            if (plain.Length > 32 * 1024) throw new CryptographicException(SR.Get("WinPrint.License.ExceedsLimit"));
            protectedBytes=ProtectedData.Protect(plain,_entropy,DataProtectionScope.CurrentUser);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // The random name and CreateNew mean concurrent stagers never share a file. Flush(true)
        // pushes the bytes to disk before the move makes them current.
        var pending=Path.Combine(_directory,Guid.NewGuid().ToString("N")+".license-pending");
        await using(var file=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.Asynchronous))
        { await file.WriteAsync(protectedBytes,cancellationToken).ConfigureAwait(false); await file.FlushAsync(cancellationToken).ConfigureAwait(false); file.Flush(true); }
        // Only the move runs under the gate, so readers never wait on the slower staging write.
        await _snapshotGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { cancellationToken.ThrowIfCancellationRequested(); File.Move(pending,path,true); }
        finally { _snapshotGate.Release(); }
    }
    private void Validate(ProtectedLicenseState state)
    {
        // Any shape or binding mismatch throws CryptographicException. The device hash comparison
        // is ordinal, so a hash that differs from the constructor's only in letter case fails.
        // Clock version 2 also needs a wall high-water time at offset zero, and HighWaterUtc may
        // not precede the signed server time. ConsentVersion must be non-null and at most 80
        // characters, and nonblank when consent is on.
        if(state.Version!=1||state.Revision<1||state.DeviceKeyHash!=_deviceHash||string.IsNullOrWhiteSpace(state.KeyId)||state.KeyId.Length>80||state.Lease is null||state.Clock is null
           || state.Clock.Version is not (1 or 2)||state.Clock.SignedServerUtc==default||(state.Clock.Version==2&&(state.Clock.WallHighWaterUtc is null||state.Clock.WallHighWaterUtc.Value.Offset!=TimeSpan.Zero))
           || state.Clock.HighWaterUtc<state.Clock.SignedServerUtc||state.ConsentVersion is null||state.ConsentVersion.Length>80||( state.DiagnosticConsent&&(string.IsNullOrWhiteSpace(state.ConsentVersion))))throw new CryptographicException(SR.Get("WinPrint.License.InvalidFormatOrBinding"));
    }
    /// <summary>
    /// The loop walks from the path up through GetDirectoryName until it returns null past the
    /// root. Components that do not exist yet are skipped, so it can be called before a file is
    /// created.
    /// </summary>
    private static void CheckLinks(string path){for(string? item=path;item!=null;item=Path.GetDirectoryName(item)){if((File.Exists(item)||Directory.Exists(item)) && (File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException(SR.Get("WinPrint.License.SymlinkBlocked"));}}

    public async Task WithdrawDiagnosticConsentAsync(CancellationToken cancellationToken=default)
    {
        // The flag name is the same one ReadConsentGeneration reads.
        CheckLinks(_directory); Directory.CreateDirectory(_directory); CheckLinks(_directory); var marker=Path.Combine(_directory,"consent-withdrawal.flag"); CheckLinks(marker);
        var staged=Path.Combine(_directory,Guid.NewGuid().ToString("N")+".consent-pending");
        // The 16 Guid bytes match ReadConsentGeneration's length check, and the staged write plus
        // move replaces the flag in one step.
        await using(var file=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None)){await file.WriteAsync(Guid.NewGuid().ToByteArray(),cancellationToken).ConfigureAwait(false);file.Flush(true);}
        // The marker is in place before the lock is taken, so reads report consent off even if the
        // later persist fails.
        File.Move(staged,marker,true);
        var lockPath=Path.Combine(_directory,"license.lock"); CheckLinks(lockPath);
        await using var guard=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // This bypasses WriteCoreAsync's checks: the revision rises by one and the stored
        // ConsentGeneration stays old.
        var current=await ReadAsync(cancellationToken).ConfigureAwait(false); await PersistAsync(current!with{Revision=checked(current.Revision+1),DiagnosticConsent=false},Path.Combine(_directory,"license.dpapi"),cancellationToken).ConfigureAwait(false);
    }
    public async Task<bool> MarkServerDeniedAsync(SignedBetaLease observedLease,CancellationToken cancellationToken=default)
    {
        // Only the existence of the flag matters to readers, never its single byte.
        var marker=DenialPath(observedLease); CheckLinks(marker); Directory.CreateDirectory(Path.GetDirectoryName(marker)!); CheckLinks(marker);
        if(!File.Exists(marker)){await using var file=new FileStream(marker,FileMode.CreateNew,FileAccess.Write,FileShare.Read);file.WriteByte(1);file.Flush(true);}
        var lockPath=Path.Combine(_directory,"license.lock");CheckLinks(lockPath);await using var guard=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);var current=await ReadAsync(cancellationToken).ConfigureAwait(false)!;
        // The flag stays even when false is returned, so this lease reads as denied if it is
        // stored later.
        if(!current.Lease.Equals(observedLease)) return false;
        await PersistAsync(current with{Revision=checked(current.Revision+1),ServerDenied=true},Path.Combine(_directory,"license.dpapi"),cancellationToken).ConfigureAwait(false); return true;
    }
    /// <summary>
    /// The name is the uppercase hex SHA-256 of the lease's JSON, so any change in a serialized
    /// lease field gives a different flag.
    /// </summary>
    private string DenialPath(SignedBetaLease lease)=>Path.Combine(_directory,"DeniedLeases",Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(lease)))+".flag");
    /// <summary>
    /// Returns the raw ciphertext without decrypting it, so tokens can be taken even when the state
    /// cannot be read.
    /// </summary>
    private async Task<byte[]?> ReadCipherAsync(CancellationToken ct)
    {
        await _snapshotGate.WaitAsync(ct).ConfigureAwait(false);
        try { return await ReadCipherSnapshotAsync(ct).ConfigureAwait(false); }
        finally { _snapshotGate.Release(); }
    }
    private async Task<byte[]?> ReadCipherSnapshotAsync(CancellationToken ct)
    {
        var path=Path.Combine(_directory,"license.dpapi"); CheckLinks(path);
        // Unlike ReadSnapshotAsync, an empty file comes back as a zero-length array, whose hash
        // differs from the null given for a missing file.
        try { await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.Asynchronous); if(file.Length>65536)throw new CryptographicException(SR.Get("WinPrint.License.FileTooLarge")); var bytes=new byte[(int)file.Length]; await file.ReadExactlyAsync(bytes,ct).ConfigureAwait(false); return bytes; }
        catch(FileNotFoundException){return null;} catch(DirectoryNotFoundException){return null;}
    }
    private Guid ReadConsentGeneration()
    {
        var path=Path.Combine(_directory,"consent-withdrawal.flag");CheckLinks(path);
        // A marker that is not exactly 16 bytes, or that holds Guid.Empty, throws rather than
        // reading as absent.
        try { using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); if(file.Length!=16)throw new CryptographicException(SR.Get("WinPrint.License.ConsentMarkerCorrupted")); Span<byte> bytes=stackalloc byte[16];file.ReadExactly(bytes);var generation=new Guid(bytes); if(generation==Guid.Empty)throw new CryptographicException(SR.Get("WinPrint.License.ConsentMarkerInvalid")); return generation; }
        catch(FileNotFoundException){return Guid.Empty;} catch(DirectoryNotFoundException){return Guid.Empty;}
    }
    /// <summary>
    /// Any file or directory at the path counts as a marker. Errors other than not-found propagate.
    /// </summary>
    private static bool HasDenialMarker(string path){try{File.GetAttributes(path);return true;}catch(FileNotFoundException){return false;}catch(DirectoryNotFoundException){return false;}}
    public async Task<LicenseContentToken> CaptureContentTokenAsync(CancellationToken cancellationToken=default)
        => Token(await ReadCipherAsync(cancellationToken).ConfigureAwait(false),ReadConsentGeneration());
    public async Task RepairAsync(OnlineRecoveryReceipt receipt,LicenseContentToken expected,CancellationToken cancellationToken=default)
    {
        var repaired=receipt.State; Validate(repaired);
        // Short-circuit evaluation calls TryConsume only after every other check has passed.
        if(repaired.DeviceKeyHash!=_deviceHash||repaired.RecoveryEpoch==Guid.Empty||repaired.Revision!=1||repaired.Clock.RevalidationRequired||!receipt.TryConsume())
            throw new CryptographicException(SR.Get("WinPrint.License.RecoveryTokenInvalid"));
        CheckLinks(_directory); Directory.CreateDirectory(_directory); CheckLinks(_directory);
        var path=Path.Combine(_directory,"license.dpapi");var lockPath=Path.Combine(_directory,"license.lock");CheckLinks(path);CheckLinks(lockPath);
        await using var guard=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        var cipher=await ReadCipherAsync(cancellationToken).ConfigureAwait(false);
        // Under the lock, both the ciphertext hash and the consent generation must match the
        // values captured before recovery began.
        if(Token(cipher,ReadConsentGeneration())!=expected||repaired.ConsentGeneration!=expected.ConsentGeneration) throw new InvalidOperationException(SR.Get("WinPrint.License.StateChangedDuringRecovery"));
        // When an earlier verified issue time is known, the new signed time must be strictly
        // later.
        if(receipt.PreviousVerifiedIssuedAt is {} previous&&repaired.Clock.SignedServerUtc<=previous) throw new CryptographicException(SR.Get("WinPrint.License.ReplayRejected"));
        if(cipher!=null)
        {
            var oldPath=Path.Combine(_directory,$"license-recovery-{repaired.RecoveryEpoch:N}.dpapi");
            // CreateNew means a second recovery with the same epoch throws rather than overwriting
            // the earlier backup.
            await using var old=new FileStream(oldPath,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.Asynchronous); await old.WriteAsync(cipher,cancellationToken).ConfigureAwait(false); await old.FlushAsync(cancellationToken).ConfigureAwait(false); old.Flush(true);
        }
        // Persisting directly skips the revision chain, so the stored revision resets to 1 under
        // the new epoch.
        await PersistAsync(repaired,path,cancellationToken).ConfigureAwait(false);
    }
    private static LicenseContentToken Token(byte[]? bytes,Guid generation)
        => new(bytes is null?null:Convert.ToHexString(SHA256.HashData(bytes)),generation);
}
