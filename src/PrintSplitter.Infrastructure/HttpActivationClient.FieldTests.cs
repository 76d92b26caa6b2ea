/*
 * Fetches the device's assigned field-test stage and submits its results, using the same
 * challenge, proof and SendFeedback path as the rest of the client. Both calls first check that
 * the identity and the rebuilt request reproduce the stored outbox binding. A plan or result is
 * therefore exchanged only for the grant and consent it was recorded under.
 */
using PrintSplitter.Application;
using PrintSplitter.Domain;

namespace PrintSplitter.Infrastructure;

public partial class HttpActivationClient
{
    // A response that appears issued in the future is parsed once more after this cancellable delay.
    private static readonly TimeSpan FieldTestClockRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Returns null when the server assigns no stage. Plan responses may be up to 14336 bytes.
    /// </summary>
    public async Task<FieldTestAssignedStage?> ReadAsync(IDeviceIdentity identity, FieldTestOutboxBinding binding, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        FieldTestOutboxContract.Validate(binding);
        if (identity.DeviceKeyHash != binding.DeviceKeyHash)
            throw new DomainValidationException("FIELD_TEST_DEVICE_MISMATCH");
        // Request ids are fresh for each call. The binding recomputed from the request must equal
        // the stored one before a challenge is requested.
        var request = new FieldTestPlanRequest(new ActivationProofRequest(Guid.NewGuid(),
            Convert.ToBase64String(identity.ExportPublicKey()), Convert.ToBase64String(new byte[64])),
            Guid.NewGuid(), binding.GrantId, binding.ConsentVersion, binding.ConsentGeneration);
        if (FieldTestPlanContract.Binding(request) != binding)
            throw new DomainValidationException("FIELD_TEST_DEVICE_MISMATCH");
        var challenge = await Challenge(identity, ActivationPurpose.FieldTestPlan,
            FieldTestPlanContract.RequestHash(request), ct);
        ct.ThrowIfCancellationRequested();
        request = request with { Proof = Proof(identity, challenge) };
        var bytes = await SendFeedback("v1/field-tests/plan", FieldTestPlanContract.SerializeRequest(request),
            FieldTestPlanContract.MaximumResponseBytes, ct, "FIELD_TEST_PLAN");
        FieldTestPlanResponse response;
        // A response that appears issued in the future is parsed once more, against a new current
        // time. Any other failure, or a second future result, propagates to the caller.
        try { response = FieldTestPlanContract.ParseResponse(bytes, request, DateTimeOffset.UtcNow); }
        catch (DomainValidationException ex) when (ex.Message == "FIELD_TEST_PLAN_RESPONSE_ISSUED_IN_FUTURE")
        {
            await Task.Delay(FieldTestClockRetryDelay, ct).ConfigureAwait(false);
            response = FieldTestPlanContract.ParseResponse(bytes, request, DateTimeOffset.UtcNow);
        }
        ct.ThrowIfCancellationRequested();
        return response.Assignment is null ? null :
            new FieldTestAssignedStage(binding, response.Assignment, response.AssignmentExpiresAtUtc!.Value);
    }

    public async Task<FieldTestReceipt> SubmitAsync(IDeviceIdentity identity, FieldTestOutboxBinding binding,
        FieldTestResultSubmission result, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        FieldTestOutboxContract.Validate(binding);
        // The result is snapshotted before hashing, so the hashed result and the sent result
        // match.
        result = FieldTestResultContract.Snapshot(result);
        if (identity.DeviceKeyHash != binding.DeviceKeyHash)
            throw new DomainValidationException("FIELD_TEST_DEVICE_MISMATCH");
        var request = new FieldTestResultRequest(new ActivationProofRequest(Guid.NewGuid(),
            Convert.ToBase64String(identity.ExportPublicKey()), Convert.ToBase64String(new byte[64])),
            binding.GrantId, binding.ConsentVersion, binding.ConsentGeneration, result);
        if (FieldTestResultTransportContract.Binding(request) != binding)
            throw new DomainValidationException("FIELD_TEST_DEVICE_MISMATCH");
        var challenge = await Challenge(identity, ActivationPurpose.FieldTestResult,
            FieldTestResultTransportContract.RequestHash(request), ct);
        ct.ThrowIfCancellationRequested();
        request = request with { Proof = Proof(identity, challenge) };
        // The receipt is parsed against the binding and the snapshotted result, and the response
        // is capped at 1024 bytes.
        return FieldTestOutboxContract.ParseReceipt(await SendFeedback("v1/field-tests/results",
            FieldTestResultTransportContract.Serialize(request), 1024, ct,
            "FIELD_TEST"), binding, result);
    }
}
