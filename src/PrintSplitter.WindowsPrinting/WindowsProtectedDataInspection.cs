/*
 * Reads a licence state from a backup folder and, in the comparing form, checks it against the
 * state in the current folder without writing to either. Both entry points go through
 * ReadStateAsync, which requires the backup's device identity to carry an expected key hash before
 * its licence store is opened. InspectAgainstCurrentAsync takes that hash from the current folder
 * and runs both states through ProtectedLicenseRecoveryPolicy.EnsureNoRollback. It then rereads
 * the current content token and identity, so a change during the inspection fails the call.
 */
using System.IO;
using System.Security.Cryptography;
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

public sealed record ProtectedDataInspection(long Revision, bool DiagnosticConsent, bool ServerDenied)
{
    /// <summary>
    /// Both flags are constant false, and no path in this code sets them.
    /// </summary>
    public bool LeaseSignatureVerified => false;
    public bool RestoreAuthorized => false;
}

public static class WindowsProtectedDataInspection
{
    public static async Task<ProtectedDataInspection> InspectAgainstCurrentAsync(
        string verifiedPayloadRoot,
        string currentRoot,
        CancellationToken cancellationToken = default)
    {
        if (!Path.IsPathFullyQualified(currentRoot) || !Directory.Exists(currentRoot))
            throw new CryptographicException("OFFLINE_PROTECTED_DATA_INVALID");
        using var currentIdentity = await new WindowsDeviceIdentityStore(currentRoot).LoadAsync(cancellationToken);
        var currentStore = new WindowsProtectedLicenseStore(currentRoot, currentIdentity.DeviceKeyHash);
        // The token taken before the reads is compared again after the rollback check. A write to
        // the current store in between throws CURRENT_CHANGED instead of returning a result judged
        // against stale data.
        var before = await currentStore.CaptureContentTokenAsync(cancellationToken);
        var current = await currentStore.ReadAsync(cancellationToken);
        // The backup is opened with the current device's key hash, so a backup from another device
        // fails with IDENTITY_MISMATCH.
        var backup = await ReadStateAsync(verifiedPayloadRoot, currentIdentity.DeviceKeyHash, cancellationToken);
        ProtectedLicenseRecoveryPolicy.EnsureNoRollback(current, backup);
        if (before != await currentStore.CaptureContentTokenAsync(cancellationToken))
            throw new CryptographicException("OFFLINE_PROTECTED_DATA_CURRENT_CHANGED");
        using var latestIdentity = await new WindowsDeviceIdentityStore(currentRoot).LoadAsync(cancellationToken);
        if (!string.Equals(currentIdentity.DeviceKeyHash, latestIdentity.DeviceKeyHash, StringComparison.Ordinal))
            throw new CryptographicException("OFFLINE_PROTECTED_DATA_CURRENT_CHANGED");
        return new ProtectedDataInspection(backup.Revision, backup.DiagnosticConsent, backup.ServerDenied);
    }

    public static async Task<ProtectedDataInspection> InspectAsync(string verifiedPayloadRoot,
        string expectedDeviceKeyHash, CancellationToken cancellationToken = default)
    {
        var state = await ReadStateAsync(verifiedPayloadRoot, expectedDeviceKeyHash, cancellationToken);
        return new(state.Revision, state.DiagnosticConsent, state.ServerDenied);
    }

    private static async Task<ProtectedLicenseState> ReadStateAsync(string verifiedPayloadRoot, string expectedDeviceKeyHash,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The hash must be exactly 64 hex characters, checked before any disk read. The later
        // comparison is ordinal, so letter case must also match the stored hash.
        if (!Path.IsPathFullyQualified(verifiedPayloadRoot) || !Directory.Exists(verifiedPayloadRoot)
            || expectedDeviceKeyHash.Length != 64
            || !expectedDeviceKeyHash.All(Uri.IsHexDigit))
            throw new CryptographicException("OFFLINE_PROTECTED_DATA_INVALID");
        using var identity = await new WindowsDeviceIdentityStore(verifiedPayloadRoot).LoadAsync(cancellationToken);
        if (!string.Equals(identity.DeviceKeyHash, expectedDeviceKeyHash, StringComparison.Ordinal))
            throw new CryptographicException("OFFLINE_PROTECTED_DATA_IDENTITY_MISMATCH");
        var store = new WindowsProtectedLicenseStore(verifiedPayloadRoot, identity.DeviceKeyHash);
        return await store.ReadAsync(cancellationToken);
    }
}
