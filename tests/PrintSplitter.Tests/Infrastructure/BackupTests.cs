using System.Text.Json;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.Tests.Infrastructure;

public class PrintDatabaseBackupTests
{
    [Fact]
    public async Task Backup_verifies_gives_an_inspection_copy_and_is_refused_once_tampered()
    {
        using var data = new DataRoot();
        var saved = await data.SaveBatchAsync();
        var job = saved.ChildJobs[0];
        var attempt = DataRoot.Attempt(job, AttemptStatus.Submitted);
        await data.Store.AddAttemptAsync(attempt, DataRoot.Event(job, "Submitted", attempt.Id));
        var backups = data.NewDirectory("backups");

        var backup = await data.Store.CreateBackupAsync(backups);
        Assert.Matches("^print-[0-9a-f]{32}\\.db$", Path.GetFileName(backup.FilePath));
        Assert.Equal(backup, await PrintDatabaseBackup.VerifyAsync(backup.FilePath));
        var inspection = await PrintDatabaseBackup.CreateInspectionCopyAsync(backup.FilePath, data.NewDirectory("inspect"));
        Assert.Equal((1L, 1L, 2L, 1L, 2L), (inspection.Batches, inspection.Sources, inspection.ChildJobs, inspection.Attempts, inspection.Events));
        Assert.Equal("Q3", Assert.Single(await new SqlitePrintStore(inspection.FilePath, createSchema: false).ListBatchesAsync()).Name);

        await using (var file = new FileStream(backup.FilePath, FileMode.Open, FileAccess.Write)) file.WriteByte(0x42);
        await Assert.ThrowsAsync<DomainValidationException>(() => PrintDatabaseBackup.VerifyAsync(backup.FilePath));
        await Assert.ThrowsAsync<DomainValidationException>(() => PrintDatabaseBackup.CreateInspectionCopyAsync(backup.FilePath, backups));
    }
}

public class OfflineCommandTests
{
    [Fact]
    public async Task Offline_backup_is_verified_and_inspected_and_a_changed_copy_is_refused()
    {
        using var data = new DataRoot();
        await data.SaveBatchAsync();
        var destination = data.NewDirectory("offline");
        var work = data.NewDirectory("work");

        var backup = await OfflineBackupCommand.RunAsync(["--offline-backup", "--source-root", data.Root,
            "--private-destination", destination, "--confirm-native-work-stopped"]);
        Assert.Equal((0, "OFFLINE_BACKUP_CREATED_NO_RESTORE_AUTHORITY"), (backup.ExitCode, backup.Status));
        Assert.Equal(2, (await OfflineAppDataCopy.VerifyAsync(backup.BackupDirectory!)).Files);

        string[] inspect = ["--offline-inspect", "--backup", backup.BackupDirectory!, "--original-root", data.Root,
            "--current-root", data.Root, "--work", work];
        var inspected = await OfflineInspectionCommand.RunAsync(inspect);
        Assert.Equal(0, inspected.ExitCode);
        using var result = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(inspected.ResultDirectory!, "inspection-result.json")));
        Assert.Equal((1, 1), (result.RootElement.GetProperty("PrintBatches").GetInt32(), result.RootElement.GetProperty("PrintSources").GetInt32()));

        var archived = Directory.GetFiles(Path.Combine(backup.BackupDirectory!, "data", "Batches"), "*.pdf", SearchOption.AllDirectories).Single();
        File.AppendAllText(archived, "changed");
        var refused = await OfflineInspectionCommand.RunAsync(inspect);
        Assert.Equal((1, "OFFLINE_INSPECTION_REFUSED"), (refused.ExitCode, refused.Status));
        Assert.Equal(2, (await OfflineBackupCommand.RunAsync(["--offline-backup", "--source-root", "relative"])).ExitCode);
    }
}

public class OfflineRecoveryTests
{
    private static readonly Action<string> Validate = _ => { };
    private static readonly Func<string, string, CancellationToken, Task> InspectProtected = (_, _, _) => Task.CompletedTask;

    /// <summary>
    /// Stages the recovery of a copy whose log reads "one" while the data root's log reads "two",
    /// beside a rollback copy of the data root; gives a fresh folder for the later steps' work.
    /// </summary>
    private static async Task<(string Log, string Target, string Rollback, string Review, OfflineRecoveryStageResult Staged)> StageAsync(DataRoot data)
    {
        await data.SaveBatchAsync();
        var log = Path.Combine(data.Paths.LogsDirectory, "a.log");
        File.WriteAllText(log, "one");
        var target = (await OfflineAppDataCopy.CreateAsync(data.Root, data.NewDirectory("target"))).DirectoryPath;
        File.WriteAllText(log, "two");
        var rollback = (await OfflineAppDataCopy.CreateAsync(data.Root, data.NewDirectory("rollback"))).DirectoryPath;
        var staged = await OfflineRecoveryStageCommand.RunAsync(["--offline-recovery-stage", "--current-root", data.Root, "--backup", target,
            "--rollback", rollback, "--work", data.NewDirectory("work"), "--confirm-native-work-stopped"], Validate, InspectProtected, _ => Task.FromResult(true));
        return (log, target, rollback, data.NewDirectory("review"), staged);
    }

    [Fact]
    public async Task Recovery_is_staged_inspected_committed_and_rolled_back()
    {
        using var data = new DataRoot();
        var (log, target, rollback, review, staged) = await StageAsync(data);
        Assert.Equal(0, staged.ExitCode);
        Assert.Throws<IOException>(() => OfflineRecoveryGuard.EnsureNormalStartupAllowed(data.Root));

        string[] stage = ["--current-root", data.Root, "--backup", target, "--rollback", rollback, "--stage", staged.StageDirectory!, "--work", review];
        var inspected = await OfflineRecoveryInspectionCommand.RunAsync(["--offline-recovery-inspect", .. stage]);
        Assert.Equal((0, staged.OperationId), (inspected.ExitCode, inspected.OperationId));
        Assert.Contains("\"ArchiveThenReplace\"", File.ReadAllText(inspected.ReportPath!));

        OfflineRecoveryChanges? shown = null;
        var committed = await OfflineRecoveryCommitCommand.RunAsync(["--offline-recovery-commit", .. stage, "--confirm-native-work-stopped"],
            Validate, InspectProtected, (changes, _) => { shown = changes; return Task.FromResult(true); });
        Assert.Equal(0, committed.ExitCode);
        Assert.Equal(RecoveryChangeKind.ArchiveThenReplace, shown!.Entries.Single(e => e.Name == "Logs").Kind);
        Assert.Equal("one", File.ReadAllText(log));
        OfflineRecoveryGuard.EnsureNormalStartupAllowed(data.Root);

        var rolledBack = await OfflineRecoveryRollbackCommand.RunAsync(["--offline-recovery-rollback", "--current-root", data.Root,
            "--backup", target, "--rollback", rollback, "--archive", committed.ArchiveDirectory!, "--confirm-native-work-stopped"],
            Validate, (_, _) => Task.FromResult(true));
        Assert.Equal(0, rolledBack.ExitCode);
        Assert.Equal("two", File.ReadAllText(log));
    }

    [Fact]
    public async Task A_staged_recovery_that_is_declined_changes_nothing_and_once_cancelled_no_longer_commits()
    {
        using var data = new DataRoot();
        var (log, target, rollback, review, staged) = await StageAsync(data);
        string[] commit = ["--offline-recovery-commit", "--current-root", data.Root, "--backup", target, "--rollback", rollback,
            "--stage", staged.StageDirectory!, "--work", review, "--confirm-native-work-stopped"];

        var declined = await OfflineRecoveryCommitCommand.RunAsync(commit, Validate, InspectProtected, (_, _) => Task.FromResult(false));
        Assert.Equal((3, "two"), (declined.ExitCode, File.ReadAllText(log)));
        Assert.Throws<IOException>(() => OfflineRecoveryGuard.EnsureNormalStartupAllowed(data.Root));

        string[] cancel = ["--offline-recovery-cancel", "--current-root", data.Root, "--backup", target, "--rollback", rollback,
            "--confirm-native-work-stopped", "--confirm-cancel-preparation"];
        Assert.Equal(2, (await OfflineRecoveryCancellationCommand.RunAsync(cancel[..^1])).ExitCode);
        var cancelled = await OfflineRecoveryCancellationCommand.RunAsync(cancel);
        Assert.Equal(0, cancelled.ExitCode);
        Assert.Equal(".restore-cancelled-" + staged.OperationId!.Value.ToString("N") + ".json", Path.GetFileName(cancelled.ArchivePath));
        OfflineRecoveryGuard.EnsureNormalStartupAllowed(data.Root);

        var refused = await OfflineRecoveryCommitCommand.RunAsync(commit, Validate, InspectProtected, (_, _) => Task.FromResult(true));
        Assert.Equal((1, "two"), (refused.ExitCode, File.ReadAllText(log)));
    }
}
