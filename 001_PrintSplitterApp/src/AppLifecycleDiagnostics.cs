/*
 * Local lifecycle log: Initialize appends one line when the app starts and registers another for
 * when the process exits, in Logs/lifecycle.log under the data root. Nothing here leaves the
 * machine; a start without an exit line before the next start marks an abnormal end.
 */
using System.IO;

namespace PrintSplitter.App;

public static class AppLifecycleDiagnostics
{
    private static string? _logPath;

    public static void Initialize(string rootDirectory)
    {
        var logs = Path.Combine(rootDirectory, "Logs");
        Directory.CreateDirectory(logs);
        var first = Interlocked.Exchange(ref _logPath, Path.Combine(logs, "lifecycle.log")) is null;
        Append("start");
        // Registered once per process, however often Initialize runs.
        if (first) AppDomain.CurrentDomain.ProcessExit += delegate { Append("exit"); };
    }

    private static void Append(string stage)
    {
        if (_logPath is not { } path) return;
        try
        {
            File.AppendAllText(path, FormattableString.Invariant(
                $"{DateTimeOffset.UtcNow:O} {stage} pid={Environment.ProcessId} version={typeof(AppLifecycleDiagnostics).Assembly.GetName().Version}{Environment.NewLine}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
