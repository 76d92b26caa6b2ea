/*
 * Runs an offline inspection of a backup against its original root and the current root, with
 * output in a work directory. It returns the result directory with exit 0, or exit 2, 1 or 130 for
 * bad arguments, failure or caller cancellation.
 */
namespace PrintSplitter.Infrastructure;

public sealed record OfflineInspectionCommandResult(
    int ExitCode,
    string Status,
    string? ResultDirectory = null);

public static class OfflineInspectionCommand
{
    public static async Task<OfflineInspectionCommandResult> RunAsync(
        string[] args,
        CancellationToken cancellationToken = default,
        Func<string, string, CancellationToken, Task>? inspectProtectedData = null,
        Action<string>? validatePrivateDirectory = null)
    {
        // Exactly nine items are expected: four flags at odd indexes, each followed by a fully
        // qualified path.
        if (args.Length != 9
            || args[0] != "--offline-inspect"
            || args[1] != "--backup"
            || args[3] != "--original-root"
            || args[5] != "--current-root"
            || args[7] != "--work"
            || new[] { args[2], args[4], args[6], args[8] }.Any(
                x => string.IsNullOrWhiteSpace(x) || !Path.IsPathFullyQualified(x)))
            return new OfflineInspectionCommandResult(2, "OFFLINE_INSPECTION_ARGUMENTS_INVALID");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the work directory is checked, and only when a validator is supplied.
            validatePrivateDirectory?.Invoke(args[8]);
            var result = await OfflineAppDataCopy.CreateInspectionAsync(
                args[2],
                args[4],
                args[6],
                args[8],
                cancellationToken,
                inspectProtectedData);
            return new OfflineInspectionCommandResult(
                0,
                "OFFLINE_INSPECTION_COMPLETED_NO_RESTORE_AUTHORITY",
                result.DirectoryPath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token was canceled; other cancellations become the
            // refusal below.
            return new OfflineInspectionCommandResult(130, "OFFLINE_INSPECTION_CANCELED");
        }
        catch (Exception)
        {
            // Any other failure, including one thrown by the validator, becomes exit 1 with no
            // exception details.
            return new OfflineInspectionCommandResult(1, "OFFLINE_INSPECTION_REFUSED");
        }
    }
}
