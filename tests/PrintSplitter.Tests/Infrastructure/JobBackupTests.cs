using PrintSplitter.Infrastructure;

namespace PrintSplitter.Tests.Infrastructure;

public class JobBackupTests
{
    [Fact]
    public async Task A_staged_recovery_that_is_declined_changes_nothing_and_once_cancelled_no_longer_commits()
    {
        using var data = new DataRoot();
        await data.SaveBatchAsync();
        var log = Path.Combine(data.Paths.LogsDirectory, "a.log");
        File.WriteAllText(log, "one");
        var target = (await OfflineAppDataCopy.CreateAsync(data.Root, data.NewDirectory("target"))).DirectoryPath;
        File.WriteAllText(log, "two");
        var rollback = (await OfflineAppDataCopy.CreateAsync(data.Root, data.NewDirectory("rollback"))).DirectoryPath;
        var (work, review) = (data.NewDirectory("work"), data.NewDirectory("review"));
        Action<string> validate = _ => { };
        Func<string, string, CancellationToken, Task> inspectProtected = (_, _, _) => Task.CompletedTask;
        var staged = await OfflineRecoveryStageCommand.RunAsync(["--offline-recovery-stage", "--current-root", data.Root, "--backup", target,
            "--rollback", rollback, "--work", work, "--confirm-native-work-stopped"], validate, inspectProtected, _ => Task.FromResult(true));
        string[] commit = ["--offline-recovery-commit", "--current-root", data.Root, "--backup", target, "--rollback", rollback,
            "--stage", staged.StageDirectory!, "--work", review, "--confirm-native-work-stopped"];

        var declined = await OfflineRecoveryCommitCommand.RunAsync(commit, validate, inspectProtected, (_, _) => Task.FromResult(false));
        Assert.Equal((3, "two"), (declined.ExitCode, File.ReadAllText(log)));
        Assert.Throws<IOException>(() => OfflineRecoveryGuard.EnsureNormalStartupAllowed(data.Root));

        string[] cancel = ["--offline-recovery-cancel", "--current-root", data.Root, "--backup", target, "--rollback", rollback,
            "--confirm-native-work-stopped", "--confirm-cancel-preparation"];
        Assert.Equal(2, (await OfflineRecoveryCancellationCommand.RunAsync(cancel[..^1])).ExitCode);
        var cancelled = await OfflineRecoveryCancellationCommand.RunAsync(cancel);
        Assert.Equal(0, cancelled.ExitCode);
        Assert.Equal(".restore-cancelled-" + staged.OperationId!.Value.ToString("N") + ".json", Path.GetFileName(cancelled.ArchivePath));
        OfflineRecoveryGuard.EnsureNormalStartupAllowed(data.Root);

        var refused = await OfflineRecoveryCommitCommand.RunAsync(commit, validate, inspectProtected, (_, _) => Task.FromResult(true));
        Assert.Equal((1, "two"), (refused.ExitCode, File.ReadAllText(log)));
    }
}
