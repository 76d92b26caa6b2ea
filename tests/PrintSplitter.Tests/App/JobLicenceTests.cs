using System.Security.Cryptography;
using System.Text.Json;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.Rendering;
using PrintSplitter.Stubs;
using PrintSplitter.Tests.Application;
using PrintSplitter.Tests.Infrastructure;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.Tests.App;

/// <summary>A device key in memory: the DPAPI identity store the program uses does not run here.</summary>
internal sealed class TestDevice : IDeviceIdentityStore, IDeviceIdentity
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string DeviceKeyHash => Convert.ToHexString(SHA256.HashData(ExportPublicKey()));
    public byte[] ExportPublicKey() => _key.ExportSubjectPublicKeyInfo();
    public byte[] SignProof(byte[] canonicalChallenge) => _key.SignData(canonicalChallenge, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    public Task<IDeviceIdentity> CreateAsync(CancellationToken cancellationToken = default) => Task.FromResult<IDeviceIdentity>(this);
    public Task<IDeviceIdentity> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult<IDeviceIdentity>(this);
    public void Dispose() { }
}

/// <summary>Licence behind the stand-in server that refuses everything, joined as MainViewModel joins it.</summary>
public sealed class JobLicenceTests
{
    [Fact]
    public async Task Behind_the_refusing_server_activation_stores_nothing_and_physical_printing_stays_refused()
    {
        using var data = new DataRoot();
        var frozen = await Fixtures.FreezeAsync(data);
        var device = new TestDevice();
        Func<string, IProtectedLicenseStore> stores = hash => new WindowsProtectedLicenseStore(data.Root, hash);
        using var client = new HttpActivationClient(ApprovedBetaKeys.ServiceEndpoint, ApprovedBetaKeys.PublicKeys, new RefusingActivationServer());
        var activation = new ActivationUiConfiguration(client, ApprovedBetaKeys.PublicKeys,
            ActivationUiConfiguration.ApprovedDisclosureVersion, ActivationUiConfiguration.Disclosure);
        var coordinator = new ActivationCoordinator(device, stores, activation.Client, activation.PublicKeys);

        Assert.Equal("ACTIVATION_HTTP_403", (await Assert.ThrowsAsync<DomainValidationException>(() => coordinator.ActivateAsync(
            "PS-AB12-CD34-EF56-GH78", true, activation.DisclosureVersion, "1.2.0", createIfMissing: true))).Message);
        await Assert.ThrowsAsync<FileNotFoundException>(() => stores(device.DeviceKeyHash).ReadAsync());

        var gate = new ConsentSessionGate(new ProtectedBetaSubmissionPolicy(device, stores, activation.PublicKeys));
        var execution = new PrintExecutionService(data.Store, new SourceArchive(data.Paths), new XpsDocumentRenderer(),
            new WindowsPrinterCapabilityProvider(), new WindowsPrintGateway(physicalModeEnabled: true), new EstimatedFinishTimeScheduler(),
            submissionPolicy: gate);
        Assert.Equal(SR.Get("AppSvc.Exec.PhysicalNotAuthorized"), (await Assert.ThrowsAsync<DomainValidationException>(() =>
            execution.StartAsync(new StartBatchCommand(frozen.Batch.Id)))).Message);
        Assert.Equal(SR.Get("AppSvc.Beta.ProtectedStateUnavailable"), (await Assert.ThrowsAsync<DomainValidationException>(() =>
            execution.StartAsync(new StartBatchCommand(frozen.Batch.Id, PhysicalSubmissionAuthorized: true)))).Message);
        var saved = await data.Store.GetBatchAsync(frozen.Batch.Id);
        Assert.Empty(saved.Attempts);
        Assert.Equal(BatchStatus.Frozen, saved.Batch.Status);
    }

    [Fact]
    public async Task A_renewal_the_server_refuses_marks_the_stored_lease_denied_and_printing_stops_until_revalidated()
    {
        using var data = new DataRoot();
        var frozen = await Fixtures.FreezeAsync(data);
        var batch = await data.Store.GetBatchAsync(frozen.Batch.Id);
        var device = new TestDevice();
        var keys = new Dictionary<string, string> { ["k1"] = Fixtures.Pem };
        var store = new MemoryLicenceStore(new ProtectedLicenseState(1, 1, device.DeviceKeyHash, "k1",
            Fixtures.Sign(Fixtures.Legacy() with { DeviceKeyHash = device.DeviceKeyHash }),
            new TrustedTimeState(2, Fixtures.Issued, Fixtures.Issued, false, Fixtures.Issued), true, "consent-1"));
        var policy = new ProtectedBetaSubmissionPolicy(device, _ => store, keys, new Fixtures.Clock());
        using var client = new HttpActivationClient(ApprovedBetaKeys.ServiceEndpoint, keys, new RefusingActivationServer());
        await policy.EnsureAllowedAsync(batch);

        var refusal = await Assert.ThrowsAsync<DomainValidationException>(() =>
            new ActivationCoordinator(device, _ => store, client, keys, new Fixtures.Clock()).RenewAsync("1.2.0"));

        Assert.Equal("ACTIVATION_HTTP_403", refusal.Message);
        Assert.True(store.State.ServerDenied);
        Assert.Equal("BETA_SERVER_REVALIDATION_REQUIRED", (await Assert.ThrowsAsync<DomainValidationException>(() => policy.EnsureAllowedAsync(batch))).Message);
    }

    [Fact]
    public async Task A_withdrawn_consent_session_refuses_before_the_licence_check_until_the_same_generation_is_verified_again()
    {
        var independent = false;
        var inner = new CountingPolicy();
        var gate = new ConsentSessionGate(inner, _ => Task.FromResult(independent));
        Task Ensure() => gate.EnsureAllowedAsync(null!);
        async Task Refused() => Assert.Equal("BETA_DIAGNOSTIC_CONSENT_REQUIRED", (await Assert.ThrowsAsync<DomainValidationException>(Ensure)).Message);

        var verified = gate.Generation;
        gate.Withdraw();
        await Refused();
        Assert.Equal(0, inner.Calls);
        // A commercial or trial profile stands on its own.
        independent = true;
        await Ensure();
        independent = false;
        // Verification that began before the withdrawal does not lift it.
        gate.AcknowledgeVerifiedOnline(verified);
        await Refused();
        gate.AcknowledgeVerifiedOnline(gate.Generation);
        await Ensure();
        // A withdrawal while the licence is being checked still refuses that batch.
        inner.During = gate.Withdraw;
        await Refused();
    }

    [Fact]
    public async Task A_lease_not_signed_by_an_approved_key_is_refused_whatever_the_client_says()
    {
        var device = new TestDevice();
        var store = new MemoryLicenceStore(null!);
        var now = DateTimeOffset.UtcNow;
        var claims = new BetaLeaseClaims(4, "issuer", ExternalTrialPolicy.Commercial, Guid.NewGuid(), device.DeviceKeyHash,
            now, now.AddDays(30), now.AddDays(30), true, 0, 0, ApprovedBetaKeys.PublicKeys.Keys.Single());
        var forged = new SignedBetaLease(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(claims)), Convert.ToBase64String(new byte[64]));
        var coordinator = new ActivationCoordinator(device, _ => store, new Accepting(new(forged, claims)), ApprovedBetaKeys.PublicKeys);

        await Assert.ThrowsAsync<DomainValidationException>(() =>
            coordinator.ActivateAsync("PS-AB12-CD34-EF56-GH78", true, ActivationUiConfiguration.ApprovedDisclosureVersion, "1.2.0", true));
        Assert.Null(store.State);
    }

    private sealed class Accepting(ActivationExchange exchange) : IActivationClient
    {
        public Task<ActivationClientPolicy> GetPolicyAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ActivationExchange> RedeemAsync(IDeviceIdentity identity, string invitationCode, string consentVersion, string clientVersion, CancellationToken ct = default) => Task.FromResult(exchange);
        public Task<ActivationExchange> RenewAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, string clientVersion, CancellationToken ct = default) => Task.FromResult(exchange);
    }

    private sealed class CountingPolicy : IPrintSubmissionPolicy
    {
        public int Calls { get; private set; }
        public Action? During { get; set; }
        public Task EnsureAllowedAsync(BatchSnapshot batch, CancellationToken cancellationToken = default)
        {
            Calls++;
            During?.Invoke();
            return Task.CompletedTask;
        }
    }

    private sealed class MemoryLicenceStore(ProtectedLicenseState state) : IProtectedLicenseStore
    {
        public ProtectedLicenseState State { get; private set; } = state;
        public Task<ProtectedLicenseState> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(State);
        public Task WriteAsync(ProtectedLicenseState next, long? expectedRevision, CancellationToken cancellationToken = default)
        {
            State = next;
            return Task.CompletedTask;
        }
        public Task WriteVerifiedOnlineAsync(OnlineLicenseWriteReceipt receipt, LicenseContentToken expected, CancellationToken cancellationToken = default) => WriteAsync(receipt.State, receipt.ExpectedRevision, cancellationToken);
        public Task RepairAsync(OnlineRecoveryReceipt receipt, LicenseContentToken expected, CancellationToken cancellationToken = default) => WriteAsync(receipt.State, null, cancellationToken);
        public Task<LicenseContentToken> CaptureContentTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(new LicenseContentToken(""));
        public Task<bool> MarkServerDeniedAsync(SignedBetaLease observedLease, CancellationToken cancellationToken = default)
        {
            var current = State.Lease == observedLease;
            if (current) State = State with { ServerDenied = true };
            return Task.FromResult(current);
        }
    }
}
