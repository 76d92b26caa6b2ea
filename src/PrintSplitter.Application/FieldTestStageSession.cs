/*
 * Records results for one assigned field-test stage against the installed release. The constructor
 * requires the installed release to match the assignment and the stage to be unexpired.
 * RecordAsync runs under a gate and rechecks stop and expiry, the installed release, the device
 * key hash and the authorized binding. Only then does it build a submission and queue it in the
 * outbox. Attempt numbers per case id live only in this session, and StopAsync takes the same
 * gate.
 */
using System.Security.Cryptography;
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public sealed record FieldTestInstalledRelease(Guid ReleaseId,Guid CandidateId,string SoftwareVersion,string ArtifactSha256);
public sealed record FieldTestAssignedStage(FieldTestOutboxBinding Binding,FieldTestAssignment Assignment,DateTimeOffset ExpiresAtUtc);

public sealed class FieldTestStageSession
{
    private readonly IFieldTestOutbox _outbox;private readonly IDeviceIdentityStore _identities;
    private readonly IFieldTestUploadAuthorization _authorization;private readonly TimeProvider _time;
    private readonly FieldTestAssignedStage _stage;private readonly FieldTestInstalledRelease _installed;
    private readonly IFieldTestInstalledReleaseSource? _installedSource;
    private readonly Dictionary<string,int> _attempts=new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate=new(1,1);private bool _stopped;
    public Guid RunId{get;}=Guid.NewGuid();public FieldTestAssignment Assignment=>_stage.Assignment;

    public FieldTestStageSession(FieldTestAssignedStage stage,FieldTestInstalledRelease installed,
        IFieldTestOutbox outbox,IDeviceIdentityStore identities,IFieldTestUploadAuthorization authorization,
        TimeProvider? time=null,IFieldTestInstalledReleaseSource? installedSource=null)
    {
        // The constructor compares against this snapshot and stores it in place of
        // stage.Assignment. All later fields are therefore read from the snapshot.
        var assignment=FieldTestResultContract.SnapshotAssignment(stage.Assignment);
        FieldTestOutboxContract.Validate(stage.Binding);_time=time??TimeProvider.System;
        // The expiry must carry a zero offset and lie strictly after the current time. An expiry
        // equal to now is rejected.
        if(installed is null||installed.ReleaseId!=assignment.ReleaseId||installed.CandidateId!=assignment.CandidateId
            ||installed.SoftwareVersion!=assignment.SoftwareVersion||installed.ArtifactSha256!=assignment.ArtifactSha256
            ||stage.ExpiresAtUtc.Offset!=TimeSpan.Zero||stage.ExpiresAtUtc<=_time.GetUtcNow())
            throw new DomainValidationException("FIELD_TEST_STAGE_RELEASE_OR_EXPIRY_MISMATCH");
        _stage=stage with{Assignment=assignment};_outbox=outbox;_identities=identities;_authorization=authorization;
        _installed=installed;_installedSource=installedSource;
    }

    public async Task<FieldTestResultSubmission> RecordAsync(string caseId,FieldTestOutcome outcome,long durationMilliseconds,
        DiagnosticErrorCode? errorCode=null,Guid? diagnosticEventId=null,FieldTestPrintObservation? printing=null,CancellationToken ct=default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Expiry is measured with the injected TimeProvider, so a supplied clock decides when
            // recording ends.
            if(_stopped||_stage.ExpiresAtUtc<=_time.GetUtcNow())throw new DomainValidationException("FIELD_TEST_STAGE_STOPPED_OR_EXPIRED");
            await RequireInstalledAsync(ct);
            using var identity=await _identities.LoadAsync(ct);
            if(identity.DeviceKeyHash!=_stage.Binding.DeviceKeyHash||await _authorization.ReadAuthorizedBindingAsync(identity,ct)!=_stage.Binding)
                throw new DomainValidationException("FIELD_TEST_STAGE_CONSENT_OR_LICENSE_REQUIRED");
            // The installed release and expiry are checked again after the awaited identity and
            // authorization reads. A change during those reads still blocks the record.
            await RequireInstalledAsync(ct);
            if(_stage.ExpiresAtUtc<=_time.GetUtcNow())throw new DomainValidationException("FIELD_TEST_STAGE_STOPPED_OR_EXPIRED");
            // Attempts are counted per case id with ordinal comparison. The first record for "A"
            // gets attempt 1 and the next gets 2. The checked context makes an overflow throw
            // instead of wrapping.
            var a=_stage.Assignment;int attempt=checked(_attempts.GetValueOrDefault(caseId)+1);
            var result=FieldTestResultContract.Bind(new FieldTestResultSubmission(1,Guid.NewGuid(),RunId,
                a.PlanId,a.PlanRevision,a.PlanSha256,a.ReleaseId,a.CandidateId,a.SoftwareVersion,a.ArtifactSha256,a.StageId,
                caseId,attempt,outcome,durationMilliseconds,errorCode,diagnosticEventId,printing),a);
            if(!await _outbox.EnqueueAsync(_stage.Binding,a,result,ct))
                throw new DomainValidationException("FIELD_TEST_STAGE_QUEUE_UNAVAILABLE");
            // The counter moves only after a successful enqueue. A rejected or failed record
            // leaves the next call with the same attempt number.
            _attempts[caseId]=attempt;return result;
        }
        finally{_gate.Release();}
    }

    /// <summary>
    /// Without a source there is nothing to recheck. Otherwise the current mapping must equal the
    /// constructor's release by record value equality.
    /// </summary>
    private async Task RequireInstalledAsync(CancellationToken ct)
    {if(_installedSource is not null&&await _installedSource.ReadCurrentMappingAsync(ct)!=_installed)
            throw new DomainValidationException("FIELD_TEST_STAGE_INSTALLED_RELEASE_CHANGED");}

    /// <summary>
    /// Taking the gate waits for any record in progress. A record that starts afterwards sees the
    /// flag and throws.
    /// </summary>
    public async Task StopAsync(CancellationToken ct=default){await _gate.WaitAsync(ct);try{_stopped=true;}finally{_gate.Release();}}
}
