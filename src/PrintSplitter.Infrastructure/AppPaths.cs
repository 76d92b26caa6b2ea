/*
 * Derives every storage location from one absolute root, with the default root under the user's
 * local application data folder.
 */
namespace PrintSplitter.Infrastructure;

public sealed record AppPaths(string RootDirectory, string DatabasePath, string BatchesDirectory, string LogsDirectory)
{
    public static AppPaths CreateDefault()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return FromRoot(Path.Combine(localAppData, "PrintSplitter"));
    }

    public static AppPaths FromRoot(string rootDirectory)
    {
        // GetFullPath resolves a relative root against the current directory, so every derived
        // path is absolute.
        var root = Path.GetFullPath(rootDirectory);
        return new AppPaths(root, Path.Combine(root, "Data", "printsplitter.db"), Path.Combine(root, "Batches"), Path.Combine(root, "Logs"));
    }

    public void EnsureDirectories()
    {
        // Creates the database's parent Data folder; the database file itself is not created here.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        Directory.CreateDirectory(BatchesDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
