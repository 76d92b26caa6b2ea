/*
 * Two offline recovery commands accept a fixed ten-argument command line, run a caller-supplied
 * validator on four fully qualified directories, and then call OfflineAppDataCopy. Every outcome
 * becomes an exit code plus a status string: 0 success, 1 refused, 2 bad arguments, 3 declined,
 * 130 interrupted. The stage command verifies the backup and rollback copies before it asks for
 * confirmation. The rollback command passes its confirmation in as a callback, so the prompt is
 * shown the pending changes.
 */
namespace PrintSplitter.Infrastructure;
public static class OfflineRecoveryRollbackCommand
{
    /// <summary>
    /// Carries a user's refusal out of the rollback callback so it can be reported as exit code 3
    /// instead of the generic refusal.
    /// </summary>
    private sealed class Declined : Exception;
    public static async Task<OfflineRecoveryRollbackResult> RunAsync(
        string[] args,Action<string> validatePrivateDirectory,
        Func<OfflineRecoveryChanges,CancellationToken,Task<bool>> confirmRollback,
        CancellationToken cancellationToken=default)
    {
        // Flags sit at even indexes and their values at 2, 4, 6 and 8, while the final flag takes
        // no value, so the count is exactly ten. A blank or relative path returns 2 before any
        // callback is checked.
        if(args.Length!=10
           ||args[0]!="--offline-recovery-rollback"||args[1]!="--current-root"
           ||args[3]!="--backup"||args[5]!="--rollback"
           ||args[7]!="--archive"||args[9]!="--confirm-native-work-stopped"
           ||new[]{args[2],args[4],args[6],args[8]}
             .Any(p=>string.IsNullOrWhiteSpace(p)||!Path.IsPathFullyQualified(p)))
            return new(2,"OFFLINE_RECOVERY_ROLLBACK_ARGUMENTS_INVALID",null);
        try
        {
            // These null checks run inside the try, so a null callback is reported as exit code 1,
            // not thrown.
            ArgumentNullException.ThrowIfNull(validatePrivateDirectory);
            ArgumentNullException.ThrowIfNull(confirmRollback);
            cancellationToken.ThrowIfCancellationRequested();
            foreach(string path in new[]{args[2],args[4],args[6],args[8]})
                validatePrivateDirectory(path);
            OfflineRecoveryCommit commit=await OfflineAppDataCopy.
                RollbackRecoveryCommitAsync(
                    args[2],args[4],args[6],args[8],
                    async(changes,ct)=>
                    {
                        // A "no" from the prompt throws Declined, which the handler below maps to
                        // exit code 3 when it reaches this method.
                        if(!await confirmRollback(changes,ct))
                            throw new Declined();
                    },cancellationToken);
            return new(0,"OFFLINE_RECOVERY_ROLLBACK_COMPLETED",
                       commit.ArchiveDirectory);
        }
        catch(Declined)
        {
            return new(3,"OFFLINE_RECOVERY_ROLLBACK_DECLINED",null);
        }
        catch(OperationCanceledException)
            when(cancellationToken.IsCancellationRequested)
        {
            // The filter keeps 130 for cancellation of this token only; cancellation from any
            // other source falls through to exit code 1.
            return new(130,"OFFLINE_RECOVERY_ROLLBACK_INTERRUPTED",null);
        }
        catch(Exception)
        {
            // Any other failure, including a throw from the validator, gives exit code 1 with no
            // archive path.
            return new(1,"OFFLINE_RECOVERY_ROLLBACK_REFUSED",null);
        }
    }
}
public sealed record OfflineRecoveryStageResult(int ExitCode,string Status,
  Guid? OperationId=null,string? StageDirectory=null);
public static class OfflineRecoveryStageCommand
{
    public static async Task<OfflineRecoveryStageResult> RunAsync(
        string[] args,Action<string> validatePrivateDirectory,
        Func<string,string,CancellationToken,Task> inspectProtectedData,
        Func<CancellationToken,Task<bool>> confirmStage,
        CancellationToken cancellationToken=default)
    {
        if(args.Length!=10||args[0]!="--offline-recovery-stage"
           ||args[1]!="--current-root"||args[3]!="--backup"
           ||args[5]!="--rollback"||args[7]!="--work"
           ||args[9]!="--confirm-native-work-stopped"
           ||new[]{args[2],args[4],args[6],args[8]}
             .Any(p=>string.IsNullOrWhiteSpace(p)||!Path.IsPathFullyQualified(p)))
            return new(2,"OFFLINE_RECOVERY_STAGE_ARGUMENTS_INVALID");
        try
        {
            ArgumentNullException.ThrowIfNull(validatePrivateDirectory);
            ArgumentNullException.ThrowIfNull(inspectProtectedData);
            ArgumentNullException.ThrowIfNull(confirmStage);
            cancellationToken.ThrowIfCancellationRequested();
            foreach(string path in new[]{args[2],args[4],args[6],args[8]})
                validatePrivateDirectory(path);
            // Both copies are verified before the prompt, so confirmation is only requested after
            // both checks pass.
            await OfflineAppDataCopy.VerifyAsync(args[4],cancellationToken);
            await OfflineAppDataCopy.VerifyAsync(args[6],cancellationToken);
            if(!await confirmStage(cancellationToken))
                return new(3,"OFFLINE_RECOVERY_STAGE_DECLINED");
            using OfflineStagedRecovery stage=await OfflineAppDataCopy.
                StageRecoveryAsync(args[4],args[6],args[2],args[8],
                    cancellationToken,inspectProtectedData);
            // The reported stage directory is the parent of the stage's DirectoryPath. The result
            // is built before the using declaration disposes the stage.
            return new(0,"OFFLINE_RECOVERY_STAGED_NOT_COMMITTED",stage.
                OperationId,Path.GetDirectoryName(stage.DirectoryPath));
        }
        catch(OperationCanceledException)
            when(cancellationToken.IsCancellationRequested)
        {
            return new(130,"OFFLINE_RECOVERY_STAGE_INTERRUPTED");
        }
        catch(Exception)
        {
            return new(1,"OFFLINE_RECOVERY_STAGE_REFUSED");
        }
    }
}
public sealed record PrintBackupInspection(string FilePath,long Batches,long Sources,
  long ChildJobs,long Attempts,long Events);
