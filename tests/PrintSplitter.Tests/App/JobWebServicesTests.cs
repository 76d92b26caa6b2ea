using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Stubs;
using PrintSplitter.Tests.Infrastructure;
using PrintSplitter.WindowsPrinting;

namespace PrintSplitter.Tests.App;

/// <summary>Diagnostics, feedback and follow-ups as MainViewModel hands them the activation client, on a device never activated.</summary>
public sealed class JobWebServicesTests
{
    [Fact]
    public async Task Without_activation_the_uploaders_stop_at_the_missing_licence_and_keep_the_queue()
    {
        using var data = new DataRoot();
        var device = new TestDevice();
        Func<string, IProtectedLicenseStore> stores = hash => new WindowsProtectedLicenseStore(data.Root, hash);
        using var client = new HttpActivationClient(ApprovedBetaKeys.ServiceEndpoint, ApprovedBetaKeys.PublicKeys, new RefusingActivationServer());
        var diagnostics = new SqliteDiagnosticOutbox(data.Root);
        await diagnostics.InitializeAsync();
        await diagnostics.EnableAsync();
        await diagnostics.EnqueueAsync(new DiagnosticEvent(1, Guid.NewGuid(), "1.2.0", "10.0.19045", DiagnosticErrorCode.SpoolerUnavailable, []));

        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new DiagnosticUploader(diagnostics, device, stores, client, ApprovedBetaKeys.PublicKeys).FlushOnceAsync());
        Assert.Equal(0, await new UserFeedbackUploader(new SqliteUserFeedbackOutbox(data.Root), device, stores,
            client, ApprovedBetaKeys.PublicKeys).FlushOnceAsync());
        Assert.Equal(0, await new UserFeedbackFollowupUploader(new SqliteUserFeedbackFollowupOutbox(data.Root),
            device, stores, client, ApprovedBetaKeys.PublicKeys).FlushOnceAsync());
        Assert.Equal(1, (await diagnostics.StatsAsync()).Pending);
    }

    [Fact]
    public async Task Diagnostics_queue_only_under_consent_and_a_withdrawal_clears_them_and_outlives_an_older_refresh()
    {
        using var data = new DataRoot();
        var outbox = new SqliteDiagnosticOutbox(data.Root);
        var runtime = new DiagnosticRuntime(outbox, () => null, _ => Task.FromResult(true));
        var context = new DiagnosticContext(new Version(1, 2, 0), new Version(10, 0, 19045));
        await runtime.StartAsync();

        await runtime.RecordConnectivityVerificationAsync(context, confirmed: true);
        Assert.Equal("DIAGNOSTIC_VERIFICATION_PENDING_QUEUE", (await Assert.ThrowsAsync<DomainValidationException>(() =>
            runtime.RecordConnectivityVerificationAsync(context, confirmed: true))).Message);
        Assert.Equal(1, (await outbox.StatsAsync()).Pending);
        var before = runtime.ConsentGeneration;
        await runtime.WithdrawAsync();
        await runtime.RefreshConsentAsync(expectedGeneration: before);

        Assert.False(runtime.CaptureEnabled);
        Assert.False(runtime.TryRecord(new InvalidOperationException(), DiagnosticErrorCode.SpoolerUnavailable, context));
        var stats = await outbox.StatsAsync();
        Assert.Equal((0, false), (stats.Pending, stats.Enabled));
        await runtime.StopAsync();
    }
}
