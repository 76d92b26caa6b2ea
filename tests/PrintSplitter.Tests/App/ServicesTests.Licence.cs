using System.Text.Json;
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.Tests.App;

/// <summary>Activation as MainViewModel runs it: nothing but a lease signed by an approved key is ever stored.</summary>
public sealed class ActivationCoordinatorTests
{
    private const string Code = "PS-AB12-CD34-EF56-GH78";

    [Fact]
    public async Task A_lease_not_signed_by_an_approved_key_is_refused_whatever_the_client_says()
    {
        var device = new TestDevice();
        var store = new LicenseStore();
        var now = DateTimeOffset.UtcNow;
        var claims = new BetaLeaseClaims(4, "issuer", ExternalTrialPolicy.Commercial, Guid.NewGuid(), device.DeviceKeyHash,
            now, now.AddDays(30), now.AddDays(30), true, 0, 0, ApprovedBetaKeys.PublicKeys.Keys.Single());
        var forged = new SignedBetaLease(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(claims)), Convert.ToBase64String(new byte[64]));
        var coordinator = new ActivationCoordinator(device, _ => store, new Accepting(new(forged, claims)), ApprovedBetaKeys.PublicKeys);

        await Assert.ThrowsAsync<DomainValidationException>(() =>
            coordinator.ActivateAsync(Code, true, ActivationUiConfiguration.ApprovedDisclosureVersion, "1.2.0", true));
        Assert.Null(store.Written);
    }

    private sealed class Accepting(ActivationExchange exchange) : IActivationClient
    {
        public Task<ActivationClientPolicy> GetPolicyAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<ActivationExchange> RedeemAsync(IDeviceIdentity identity, string invitationCode, string consentVersion, string clientVersion, CancellationToken ct = default) => Task.FromResult(exchange);
        public Task<ActivationExchange> RenewAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, string clientVersion, CancellationToken ct = default) => Task.FromResult(exchange);
    }

    private sealed class LicenseStore : IProtectedLicenseStore
    {
        public ProtectedLicenseState? Written { get; private set; }
        public Task<ProtectedLicenseState> ReadAsync(CancellationToken ct = default) => Task.FromResult(Written!);
        public Task WriteAsync(ProtectedLicenseState state, long? expectedRevision, CancellationToken ct = default) { Written = state; return Task.CompletedTask; }
        public Task WriteVerifiedOnlineAsync(OnlineLicenseWriteReceipt receipt, LicenseContentToken expected, CancellationToken ct = default) => WriteAsync(receipt.State, receipt.ExpectedRevision, ct);
        public Task<LicenseContentToken> CaptureContentTokenAsync(CancellationToken ct = default) => Task.FromResult(new LicenseContentToken(""));
        public Task RepairAsync(OnlineRecoveryReceipt receipt, LicenseContentToken expected, CancellationToken ct = default) => WriteAsync(receipt.State, null, ct);
    }
}
