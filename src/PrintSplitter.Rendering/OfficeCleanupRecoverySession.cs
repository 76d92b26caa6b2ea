/*
 * Opens a recovery lease, builds a challenge from the recorded state, and exposes a review
 * snapshot the user must confirm before manual recovery is recorded. The snapshot holds the review
 * id, a state hash, run and evidence counts, and the process blockers. Opening builds the
 * challenge on a worker thread and disposes the lease if that step throws. A lock over the
 * disposed and committing flags lets Dispose run during a commit without releasing the lease under
 * it; the commit's finally block releases it instead.
 */
using System.IO;
using PrintSplitter.Domain.Localization;
namespace PrintSplitter.Rendering;

public sealed record OfficeCleanupRecoveryReview(Guid ReviewId, string EvidenceSha256, int RunCount, int EvidenceCount, IReadOnlyList<string> Blockers);

public sealed class OfficeCleanupRecoverySession : IDisposable
{
    private readonly OfficeAdmissionLease _lease; private readonly OfficeAdmissionLease.RecoveryChallenge _challenge;
    private readonly Func<IReadOnlyList<string>> _processCheck;
    private readonly object _lifecycle = new();
    private bool _disposed;
    private bool _committing;
    public OfficeCleanupRecoveryReview Review { get; }
    /// <summary>
    /// Blockers are computed once, here, by calling the process check; commit passes the same check
    /// to RecordManualRecovery so it can run again.
    /// </summary>
    internal OfficeCleanupRecoverySession(OfficeAdmissionLease lease,OfficeAdmissionLease.RecoveryChallenge challenge,Func<IReadOnlyList<string>> processCheck){_lease=lease;_challenge=challenge;_processCheck=processCheck;Review=new(challenge.ReviewId,challenge.StateSha256,challenge.Runs.Count,challenge.State.Count,processCheck());}
    /// <summary>Opens a settlement review only from the standalone recovery host.</summary>
    public static Task<OfficeCleanupRecoverySession> InspectAsync(string root,CancellationToken ct=default)=>Environment.GetCommandLineArgs().Skip(1).SequenceEqual(["--office-cleanup-recovery"])?OpenAsync(root,null,ct):throw new InvalidOperationException(SR.Get("Render.Office.RecoveryStandaloneOnly"));
    /// <summary>
    /// With a null processCheck, the default check is the lease's own CheckRecoveryProcesses for
    /// this challenge.
    /// </summary>
    internal static async Task<OfficeCleanupRecoverySession> OpenAsync(string root,Func<IReadOnlyList<string>>? processCheck,CancellationToken ct=default){var scope=await OfficeAdmissionLease.OpenRecoveryLeaseAsync(root,ct).ConfigureAwait(false);try{var challenge=await Task.Run(()=>scope.CreateRecoveryChallenge(ct),CancellationToken.None).ConfigureAwait(false);return new(scope,challenge,processCheck??(()=>scope.CheckRecoveryProcesses(challenge)));}catch{scope.Dispose();throw;}}
    /// <summary>
    /// Under the lock, guards run in order: disposed, a commit already running, a review id other
    /// than the one shown, then both confirmations required. Only then is _committing set. Task.Run
    /// gets CancellationToken.None, so ct reaches only the recorder. If Dispose ran meanwhile, the
    /// finally block disposes the lease.
    /// </summary>
    public async Task<string> CommitAsync(Guid reviewId,bool documentsSaved,bool officeAndClientClosed,CancellationToken ct=default){lock(_lifecycle){if(_disposed)throw new ObjectDisposedException(nameof(OfficeCleanupRecoverySession));if(_committing)throw new InvalidOperationException(SR.Get("Render.Office.RecoveryCommitInProgress"));if(reviewId!=Review.ReviewId)throw new InvalidDataException(SR.Get("Render.Office.RecoveryReviewIdMismatch"));if(!documentsSaved||!officeAndClientClosed)throw new InvalidOperationException(SR.Get("Render.Office.RecoveryConfirmRequired"));_committing=true;}try{return await Task.Run(()=>_lease.RecordManualRecovery(_challenge,_processCheck,ct),CancellationToken.None).ConfigureAwait(false);}finally{lock(_lifecycle){_committing=false;if(_disposed)_lease.Dispose();}}}
    /// <summary>
    /// While a commit is in flight this only marks the session disposed, and the lease is released
    /// when the commit finishes.
    /// </summary>
    public void Dispose(){lock(_lifecycle){_disposed=true;if(!_committing)_lease.Dispose();}}  }
