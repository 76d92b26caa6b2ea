/*
 * Enforces disk-space limits around preparing a source document, using a 1 GiB source cap and a
 * 256 MiB free-space floor. BeforePreparation validates the size and checks for size plus the
 * floor, while DuringPreparation checks only the floor.
 */
using System.IO;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

/// <summary>A source of up to 1 GiB needs its size plus 256 MiB free before preparation and 256 MiB free during it.</summary>
public sealed class OfficeStorageBudget : IOfficeStorageBudget
{
    public const long MaximumSourceBytes = 1024L * 1024 * 1024;
    public const long MinimumFreeBytes = 256L * 1024 * 1024;
    public static void ValidateSourceBytes(long bytes)
    {
        // Accepts 1 through 1,073,741,824 bytes; zero, negative and larger sizes throw.
        if (bytes is < 1 || bytes > MaximumSourceBytes)
            throw new InvalidDataException(SR.Get("Render.Office.SourceEmptyOrOver1GB"));
    }
    public void BeforePreparation(string workDirectory, long sourceBytes)
    {
        ValidateSourceBytes(sourceBytes);
        // A 1 GiB source needs 1,342,177,280 bytes free. Validation keeps this sum far below
        // long.MaxValue.
        if (Available(workDirectory) < checked(sourceBytes + MinimumFreeBytes)) throw new IOException(SR.Get("Render.Office.DiskBudgetInsufficient"));
    }
    public void DuringPreparation(string workDirectory)
    { if (Available(workDirectory) < MinimumFreeBytes) throw new IOException(SR.Get("Render.Office.DiskSpaceBelow256MB")); }
    /// <summary>
    /// Measures the drive that holds the rooted full path, so a relative work directory is first
    /// resolved against the current directory.
    /// </summary>
    private static long Available(string path) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}

/// <summary>Disk-space checks that OfficeDocumentNormalizer runs before and while a worker prepares a source.</summary>
public interface IOfficeStorageBudget
{
    void BeforePreparation(string workDirectory, long sourceBytes);
    void DuringPreparation(string workDirectory);
}
