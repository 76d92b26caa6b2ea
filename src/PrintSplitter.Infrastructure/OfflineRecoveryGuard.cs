/*
 * Blocks normal startup while a restore-pending marker is present in the data root.
 */
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Infrastructure;

public static class OfflineRecoveryGuard
{
    public const string MarkerFileName = ".restore-pending.json";

    public static void EnsureNormalStartupAllowed(string dataRoot)
    {
        // A missing marker or data root lets startup continue, while any entry with the marker
        // name stops it.
        try { File.GetAttributes(Path.Combine(dataRoot, MarkerFileName)); }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        throw new IOException(SR.Get("Infra.Recovery.BlockedStartup"));
    }
}
