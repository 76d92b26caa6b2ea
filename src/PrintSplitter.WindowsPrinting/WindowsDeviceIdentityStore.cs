/*
 * Keeps the device's ECDSA signing key in one file under the Activation folder. The key is
 * encrypted with DPAPI for the current user, and that result is wrapped again for the local
 * machine behind a header marker. CreateAsync writes a new key, and LoadAsync unwraps and
 * validates it into an Identity. EnsureMachineBindingAsync adds the machine layer to a file that
 * lacks it. Every path is checked for reparse points, and each write goes to a pending file that
 * is then moved into place.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.WindowsPrinting;

public sealed class WindowsDeviceIdentityStore : IDeviceIdentityStore
{
    /// <summary>
    /// Marks the machine-wrapped format. Files without this prefix are read as user-scope only.
    /// </summary>
    private static readonly byte[] Header = Encoding.ASCII.GetBytes("PSDK2\0");
    private static readonly byte[] MachineEntropy = Encoding.UTF8.GetBytes(
        "PrintSplitter.DeviceKey.Machine.v2");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PrintSplitter.DeviceKey.v1");
    private readonly string _directory;

    public WindowsDeviceIdentityStore(string dataRoot)
    {
        _directory = Path.Combine(Path.GetFullPath(dataRoot), "Activation");
    }

    public async Task EnsureMachineBindingAsync(CancellationToken ct = default)
    {
        var path = Path.Combine(_directory, "device-key.dpapi");
        CheckLinks(path);
        using var original = await LoadAsync(ct);
        // An already wrapped file is left untouched, so repeated calls do nothing.
        if (original.IsMachineBound) return;
        byte[] bytes;
        await using (var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (input.Length is < 1 or > 16 * 1024)
                throw new CryptographicException("DEVICE_IDENTITY_INVALID");
            bytes = new byte[(int)input.Length];
            await input.ReadExactlyAsync(bytes, ct);
        }
        // The stored user-scope bytes are wrapped as they are, without being decrypted here.
        var machine = ProtectedData.Protect(bytes, MachineEntropy,
            DataProtectionScope.LocalMachine);
        var updated = Header.Concat(machine).ToArray();
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        var backup = path + ".pre-machine-v2";
        CheckLinks(backup);
        await using (var output = new FileStream(
            pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await output.WriteAsync(updated, ct);
            await output.FlushAsync(ct);
            output.Flush(true);
        }
        ct.ThrowIfCancellationRequested();
        // An existing backup stops the migration so File.Replace never overwrites it.
        if (File.Exists(backup)) throw new IOException("DEVICE_MACHINE_MIGRATION_REVIEW_REQUIRED");
        File.Replace(pending, path, backup);
        // Reloading confirms the new file decrypts to the same public key hash.
        var after = await LoadAsync(ct);
        using var verified = after;
        if (!after.IsMachineBound || after.DeviceKeyHash != original.DeviceKeyHash)
            throw new CryptographicException("DEVICE_MACHINE_MIGRATION_IDENTITY_CHANGED");
    }

    public async Task<IDeviceIdentity> CreateAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before and after creating the folder, so a link put in place around the create
        // is caught.
        CheckLinks(_directory);
        Directory.CreateDirectory(_directory);
        CheckLinks(_directory);
        var path = Path.Combine(_directory, "device-key.dpapi");
        CheckLinks(path);
        if (File.Exists(path))
            throw new IOException(SR.Get("WinPrint.DeviceId.AlreadyExists"));
        // The PKCS#8 bytes and the user-scope layer are zeroed in the finally blocks once wrapped.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = key.ExportPkcs8PrivateKey();
        byte[] encrypted;
        try
        {
            var scoped = ProtectedData.Protect(pkcs8, Entropy,
                DataProtectionScope.CurrentUser);
            try
            {
                var holder = ProtectedData.Protect(scoped, MachineEntropy,
                    DataProtectionScope.LocalMachine);
                encrypted = Header.Concat(holder).ToArray();
            }
            finally { CryptographicOperations.ZeroMemory(scoped); }
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }

        var pending = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".pending");
        await using (var file = new FileStream(pending, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
        {
            await file.WriteAsync(encrypted, cancellationToken).ConfigureAwait(false);
            await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Flush(true) writes the data through to disk before the move, so the final file is
            // never partial.
            file.Flush(true);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // overwrite: false makes a concurrent create fail instead of replacing an existing key.
        File.Move(pending, path, overwrite: false);
        return await LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IDeviceIdentity> LoadAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(_directory, "device-key.dpapi");
        CheckLinks(path);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 4096, FileOptions.Asynchronous);
        // Sizes outside 1 byte to 16 KiB count as corrupt and are never read.
        if (file.Length is < 1 or > 16 * 1024)
            throw new CryptographicException(SR.Get("WinPrint.DeviceId.Corrupted"));
        var bytes = new byte[(int)file.Length];
        await file.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        var machineBound = bytes.AsSpan().StartsWith(Header);
        byte[]? unwrapped = null;
        try
        {
            if (machineBound)
                unwrapped = ProtectedData.Unprotect(
                    bytes.AsSpan(Header.Length).ToArray(), MachineEntropy,
                    DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            // Any failure of the machine layer is reported as a wrong-machine error.
            throw new CryptographicException(SR.Get("WinPrint.DeviceId.WrongMachine"));
        }
        byte[] pkcs8;
        try { pkcs8 = ProtectedData.Unprotect(unwrapped ?? bytes, Entropy,
            DataProtectionScope.CurrentUser); }
        finally { if (unwrapped is not null) CryptographicOperations.ZeroMemory(unwrapped); }
        ECDsa? key = null;
        try
        {
            key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out var consumed);
            // Rejects trailing bytes after the key and any curve whose OID differs from the fixed
            // value.
            if (consumed != pkcs8.Length || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new CryptographicException(SR.Get("WinPrint.DeviceId.InvalidKey"));
            var identity = new Identity(key, machineBound);
            // Clearing key hands ownership to Identity, so the finally does not dispose it.
            key = null;
            return identity;
        }
        finally
        {
            key?.Dispose();
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>
    /// Walks from the full path up to the root and throws if any existing component is a reparse
    /// point.
    /// </summary>
    private static void CheckLinks(string path)
    {
        for (var cursor = Path.GetFullPath(path); cursor is not null;
            cursor = Path.GetDirectoryName(cursor))
        {
            if ((File.Exists(cursor) || Directory.Exists(cursor)) &&
                (File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(SR.Get("WinPrint.DeviceId.SymlinkBlocked"));
        }
    }

    private sealed class Identity : IDeviceIdentity
    {
        private ECDsa? _key;
        private bool _machineBound;
        private readonly object _gate = new();

        public Identity(ECDsa key, bool machineBound)
        {
            _key = key;
            _machineBound = machineBound;
            // Hex SHA-256 of the public key info. EnsureMachineBindingAsync compares it to confirm
            // the key is unchanged.
            DeviceKeyHash = Convert.ToHexString(SHA256.HashData(_key.ExportSubjectPublicKeyInfo()));
        }

        public bool IsMachineBound => _machineBound;
        public string DeviceKeyHash { get; }

        public byte[] ExportPublicKey()
        {
            lock (_gate) return _key!.ExportSubjectPublicKeyInfo();
        }

        public byte[] SignProof(byte[] canonicalChallenge)
        {
            ArgumentNullException.ThrowIfNull(canonicalChallenge);
            // Challenges must be 1 to 4096 bytes long. The signature uses fixed-width r||s rather
            // than DER.
            if (canonicalChallenge.Length is < 1 or > 4096)
                throw new ArgumentOutOfRangeException(nameof(canonicalChallenge));
            var message = DeviceProofProtocol.SigningMessage(canonicalChallenge);
            // The lock serializes use of the single ECDsa instance.
            lock (_gate)
                return _key!.SignData(message, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }

        public void Dispose()
        {
            lock (_gate)
                _key!.Dispose();
        }
    }
}
