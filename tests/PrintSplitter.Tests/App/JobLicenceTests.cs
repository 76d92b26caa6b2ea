using System.Security.Cryptography;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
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
    public async Task Behind_the_refusing_server_nothing_activates_renews_or_recovers_and_physical_printing_stays_refused()
    {
        using var data = new DataRoot();
        var frozen = await Fixtures.FreezeAsync(data);
        var device = new TestDevice();
        Func<string, IProtectedLicenseStore> stores = hash => new WindowsProtectedLicenseStore(data.Root, hash);
        using var client = new HttpActivationClient(ApprovedBetaKeys.ServiceEndpoint, ApprovedBetaKeys.PublicKeys, new RefusingActivationServer());
        var activation = new ActivationUiConfiguration(client, ApprovedBetaKeys.PublicKeys,
            ActivationUiConfiguration.ApprovedDisclosureVersion, ActivationUiConfiguration.Disclosure);
        var coordinator = new ActivationCoordinator(device, stores, activation.Client, activation.PublicKeys);
        async Task<string> Refusal(Func<Task> call) => (await Assert.ThrowsAsync<DomainValidationException>(call)).Message;

        Assert.Equal("ACTIVATION_HTTP_403", await Refusal(() => activation.Client.GetPolicyAsync()));
        Assert.Equal("ACTIVATION_HTTP_403", await Refusal(() => coordinator.ActivateAsync("PS-AB12-CD34-EF56-GH78", true,
            activation.DisclosureVersion, "1.2.0", createIfMissing: true)));
        Assert.Equal("ACTIVATION_HTTP_403", await Refusal(() => coordinator.RecoverOnlineAsync("PS-AB12-CD34-EF56-GH78", true,
            activation.DisclosureVersion, "1.2.0", createIfMissing: true)));
        // Nothing was stored, so there is no grant to renew.
        await Assert.ThrowsAsync<FileNotFoundException>(() => coordinator.RenewAsync("1.2.0"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => stores(device.DeviceKeyHash).ReadAsync());

        var gate = new ConsentSessionGate(new ProtectedBetaSubmissionPolicy(device, stores, activation.PublicKeys));
        var execution = new PrintExecutionService(data.Store, new SourceArchive(data.Paths), new XpsDocumentRenderer(),
            new WindowsPrinterCapabilityProvider(), new WindowsPrintGateway(physicalModeEnabled: true), new EstimatedFinishTimeScheduler(),
            submissionPolicy: gate);
        await Assert.ThrowsAsync<DomainValidationException>(() => execution.StartAsync(new StartBatchCommand(frozen.Batch.Id, PhysicalSubmissionAuthorized: true)));
        var saved = await data.Store.GetBatchAsync(frozen.Batch.Id);
        Assert.Empty(saved.Attempts);
        Assert.Equal(BatchStatus.Frozen, saved.Batch.Status);
    }
}
