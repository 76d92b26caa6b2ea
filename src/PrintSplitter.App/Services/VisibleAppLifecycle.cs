/*
 * Visible-acceptance evidence: each lifecycle stage of a visible acceptance run is appended as one
 * JSON line to visible-lifecycle.jsonl in that run's data root, so the run can be checked after the
 * process has gone. VisibleAppExitCompletion runs the exit teardown steps in their fixed order and
 * records a stage after each.
 */
using System.IO;
using System.Text.Json;

namespace PrintSplitter.App.Services;

public sealed class VisibleAppLifecycleEvidence
{
    private readonly string _path;
    private readonly object _sync = new();

    public VisibleAppLifecycleEvidence(ClientLaunchProfile launch)
    {
        if (!launch.VisibleAcceptance) throw new InvalidOperationException("VISIBLE_ACCEPTANCE_REQUIRED");
        Directory.CreateDirectory(launch.Paths.RootDirectory);
        _path = Path.Combine(launch.Paths.RootDirectory, "visible-lifecycle.jsonl");
    }

    public void Write(string stage, bool gracefulCloseCompleted, int? exitCode, bool productWindowIsMain)
    {
        var line = JsonSerializer.Serialize(new
        {
            stage,
            gracefulCloseCompleted,
            exitCode,
            productWindowIsMain,
            processId = Environment.ProcessId,
            atUtc = DateTimeOffset.UtcNow
        }) + Environment.NewLine;
        lock (_sync) File.AppendAllText(_path, line);
    }
}

public static class VisibleAppExitCompletion
{
    /// <summary>
    /// Same order as the plain exit path: diagnostic hooks, activation, instance lease, then the
    /// base exit. A failing step is recorded and rethrown, so the steps after it do not run.
    /// </summary>
    public static void Run(Action disposeHooks, Action disposeActivation, Action releaseLease, Action completeExit, Action<string> record)
    {
        record("exit-started");
        Step("hooks-disposed", disposeHooks, record);
        Step("activation-disposed", disposeActivation, record);
        Step("lease-released", releaseLease, record);
        Step("exit-completed", completeExit, record);
    }

    private static void Step(string stage, Action action, Action<string> record)
    {
        try { action(); }
        catch { record(stage + "-failed"); throw; }
        record(stage);
    }
}
