using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrintSplitter.Application;
using PrintSplitter.Application.Mcp;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;
using PrintSplitter.Tests.Infrastructure;

namespace PrintSplitter.Tests.Application;

/// <summary>Printers as a capability provider lists them; the planner, archive and store are the program's own.</summary>
internal sealed class Printers(params PrinterCapabilityProfile[] profiles) : IPrinterCapabilityProvider
{
    /// <summary>The one printer profile the tests build: online, A4 (or the given papers), portrait, monochrome unless asked.</summary>
    public static PrinterCapabilityProfile Profile(string id, string hash = "H", bool twoSided = false, bool color = false, IEnumerable<string>? papers = null) => new(
        id, id, "driver", "port", hash + id, false, true, new HashSet<string>(papers ?? new[] { "A4" }, StringComparer.OrdinalIgnoreCase),
        new HashSet<PageOrientation> { PageOrientation.Portrait },
        twoSided ? new HashSet<DuplexMode> { DuplexMode.OneSided, DuplexMode.TwoSidedLongEdge } : new HashSet<DuplexMode> { DuplexMode.OneSided },
        color, true, new HashSet<string>(), new HashSet<string>(), new HashSet<FinishingMode> { FinishingMode.None });

    public Task<IReadOnlyList<PrinterCapabilityProfile>> GetPrintersAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<PrinterCapabilityProfile>>(profiles);
    public Task<CapabilityCheck> ValidateAsync(string printerId, PrintSettings settings, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task<string> CreateValidatedPrintTicketXmlAsync(string printerId, PrintSettings settings, int copies, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

/// <summary>Reads the page count of the PDFs Fixtures.Pdf writes (the program's analyzer needs WPF, which does not load here).</summary>
internal sealed class PdfPages : IDocumentAnalyzer
{
    public Task<DocumentAnalysis> AnalyzeAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(
        new DocumentAnalysis(DocumentFormat.Pdf, int.Parse(System.Text.RegularExpressions.Regex.Match(File.ReadAllText(path), @"/Count (\d+)").Groups[1].Value), false));
}

internal static class Fixtures
{
    /// <summary>Writes a plain PDF with the given number of empty A4 pages.</summary>
    public static string Pdf(string directory, string name, int pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(i => $"{i} 0 R"))}] /Count {pages} >>" };
        objects.AddRange(Enumerable.Repeat("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>", pages));
        var text = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++) { offsets.Add(text.Length); text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = text.Length;
        text.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) text.Append($"{offset:D10} 00000 n \n");
        text.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(directory, name);
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(text.ToString()));
        return path;
    }

    public static readonly Printers Fleet = new(Printers.Profile("P1"), Printers.Profile("P2"), Printers.Profile("P3"));

    public static readonly DateTimeOffset Issued = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly string Pem = Key.ExportSubjectPublicKeyInfoPem();

    public static BetaLeaseClaims Legacy(long maxImpressions = 200, int maxCopies = 20) => new(2, "issuer", ExternalTrialPolicy.Legacy, Guid.NewGuid(), "device",
        Issued, Issued.AddHours(24), Issued.AddDays(30), true, maxCopies, maxImpressions, "k1");

    public static SignedBetaLease Sign(BetaLeaseClaims claims, ECDsa? key = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        return new(Convert.ToBase64String(payload), Convert.ToBase64String((key ?? Key).SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    /// <summary>A fixed clock, one hour into a lease's offline window.</summary>
    public sealed class Clock : TimeProvider { public override DateTimeOffset GetUtcNow() => Issued.AddHours(1); }

    public static FreezeBatchCommand Command(string input, IReadOnlyDictionary<string, string>? reviewed = null, string? expectedSha = null) => new("Q4",
        [new(Pdf(input, "a.pdf", 3), 2, PrintSettings.DefaultA4, ExpectedSha256: expectedSha), new(Pdf(input, "b.pdf", 2), 1, PrintSettings.DefaultA4)],
        ["P1", "p2"], new SplitPolicy(), reviewed);

    public static BatchFreezeService Freezer(DataRoot data) =>
        new(new SourceArchive(data.Paths), new PdfPages(), Fleet, new DeterministicSplitPlanner(), data.Store);

    public static async Task<FrozenBatchAggregate> FreezeAsync(DataRoot data)
    {
        await data.Store.InitializeAsync();
        return await Freezer(data).FreezeAsync(Command(data.NewDirectory("in")));
    }
}

public class BatchFreezeAndPreviewTests
{
    [Fact]
    public async Task Preview_then_freeze_archives_plans_and_saves_a_startable_batch()
    {
        using var data = new DataRoot();
        await data.Store.InitializeAsync();
        var command = Fixtures.Command(data.NewDirectory("in"));
        var preview = await new BatchPreviewService(new PdfPages(), Fixtures.Fleet, new DeterministicSplitPlanner()).PreviewAsync(command);
        Assert.Equal((2, 3, 8), (preview.SelectedPrinters.Count, preview.TotalCopies, preview.TotalPages));
        Assert.Equal([3, 2], preview.Sources.Select(s => s.Analysis.PageCount));

        var reviewed = preview.SelectedPrinters.ToDictionary(p => p.PrinterId, p => p.CapabilityHash);
        var frozen = await Fixtures.Freezer(data).FreezeAsync(command with
        {
            ReviewedPrinterHashes = reviewed,
            Sources = [command.Sources[0] with { ExpectedSha256 = preview.Sources[0].Sha256 }, command.Sources[1]]
        });

        var saved = await data.Store.GetBatchAsync(frozen.Batch.Id);
        Assert.Equal(BatchStatus.Frozen, saved.Batch.Status);
        Assert.Equal(["P1", "p2"], saved.Batch.PrinterPool);
        Assert.Equal(["P1", "P2"], saved.Batch.FrozenCapabilityHashes.Keys.Order());
        Assert.All(saved.Sources, s => Assert.StartsWith(data.Paths.BatchesDirectory, s.ArchivePath));
        Assert.Equal(preview.Sources[0].Sha256, saved.Sources[0].Sha256, ignoreCase: true);
        Assert.Equal(preview.ChildJobs.Count, saved.ChildJobs.Count);
        Assert.All(saved.ChildJobs, j => Assert.Equal(ChildJobStatus.Pending, j.Status));
        Assert.Equal(8, saved.CountScheduledImpressions());
    }

    [Fact]
    public async Task Freeze_and_preview_refuse_changed_files_printers_or_pools_and_save_nothing()
    {
        using var data = new DataRoot();
        await data.Store.InitializeAsync();
        var input = data.NewDirectory("in");
        var freezer = Fixtures.Freezer(data);

        await Assert.ThrowsAsync<DomainValidationException>(() => freezer.FreezeAsync(Fixtures.Command(input, new Dictionary<string, string> { ["P1"] = "stale" })));
        await Assert.ThrowsAsync<DomainValidationException>(() => freezer.FreezeAsync(Fixtures.Command(input, expectedSha: new string('0', 64))));
        await Assert.ThrowsAsync<DomainValidationException>(() => freezer.FreezeAsync(Fixtures.Command(input) with { Name = " " }));
        Assert.Empty(await data.Store.ListBatchesAsync());

        var preview = new BatchPreviewService(new PdfPages(), Fixtures.Fleet, new DeterministicSplitPlanner());
        await Assert.ThrowsAsync<DomainValidationException>(() => preview.PreviewAsync(Fixtures.Command(input) with { SelectedPrinterIds = ["P1", "gone"] }));
    }
}

public class LicenceAndTrialTests
{
    private static readonly DateTimeOffset Issued = Fixtures.Issued;
    private static readonly string Pem = Fixtures.Pem;
    private static BetaLeaseClaims Legacy(long maxImpressions = 200, int maxCopies = 20) => Fixtures.Legacy(maxImpressions, maxCopies);
    private static SignedBetaLease Sign(BetaLeaseClaims claims, ECDsa? key = null) => Fixtures.Sign(claims, key);

    [Fact]
    public void Authenticate_allows_only_a_lease_signed_by_the_pinned_key_for_this_device()
    {
        var claims = Legacy();
        var lease = Sign(claims);
        var allowed = BetaLeaseVerifier.Authenticate(lease, Pem, "device");
        Assert.True(allowed.Allowed);
        Assert.Equal(claims.GrantId, allowed.Claims!.GrantId);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(BetaLeaseVerifier.Authenticate(null, Pem, "device").Allowed);
        Assert.False(BetaLeaseVerifier.Authenticate(lease with { SignatureBase64 = "" }, Pem, "device").Allowed);
        Assert.False(BetaLeaseVerifier.Authenticate(Sign(claims, other), Pem, "device").Allowed);
        Assert.False(BetaLeaseVerifier.Authenticate(lease with { PayloadBase64 = Sign(Legacy(maxImpressions: 2_000)).PayloadBase64 }, Pem, "device").Allowed);
        Assert.False(BetaLeaseVerifier.Authenticate(lease, Pem, "another-device").Allowed);
        // A signed trial lease must still keep the trial profile: no quotas, at most 14 days.
        var trial = claims with { SchemaVersion = 3, Channel = ExternalTrialPolicy.DeviceTrial, OfflineUntilUtc = Issued.AddDays(15), AuthorizationUntilUtc = Issued.AddDays(15) };
        Assert.Equal("BETA_INVALID_TRIAL_PROFILE", BetaLeaseVerifier.Authenticate(Sign(trial), Pem, "device").Code);
        Assert.True(BetaLeaseVerifier.Authenticate(Sign(trial with { MaxBatchImpressions = 0, MaxCopiesPerOriginalSource = 0, OfflineUntilUtc = Issued.AddDays(14), AuthorizationUntilUtc = Issued.AddDays(14) }), Pem, "device").Allowed);
    }

    [Fact]
    public void Verify_refuses_expired_offline_lapsed_rolled_back_or_print_disallowed_leases()
    {
        var lease = Sign(Legacy());
        string Code(DateTimeOffset now, DateTimeOffset? trusted = null, SignedBetaLease? signed = null) =>
            BetaLeaseVerifier.Verify(signed ?? lease, Pem, "device", now, trusted ?? now).Code;

        Assert.True(BetaLeaseVerifier.Verify(lease, Pem, "device", Issued.AddHours(1), Issued).Allowed);
        Assert.Equal("BETA_ONLINE_RENEWAL_REQUIRED", Code(Issued.AddHours(24)));
        Assert.Equal("BETA_EXPIRED", Code(Issued.AddDays(30)));
        Assert.Equal("BETA_CLOCK_ROLLBACK", Code(Issued.AddHours(1), Issued.AddHours(1).AddMinutes(6)));
        Assert.Equal("BETA_PHYSICAL_NOT_APPROVED", Code(Issued.AddHours(1), signed: Sign(Legacy() with { PhysicalPrintingAllowed = false })));
        Assert.Equal("BETA_SIGNATURE_INVALID", Code(Issued.AddHours(1), signed: lease with { SignatureBase64 = Sign(Legacy()).SignatureBase64 }));
    }

    [Fact]
    public async Task Signed_submission_policy_fails_closed_and_applies_the_lease_batch_limits()
    {
        using var data = new DataRoot();
        var frozen = await Fixtures.FreezeAsync(data);
        var batch = await data.Store.GetBatchAsync(frozen.Batch.Id);
        Task Ensure(SignedBetaLease? lease) => new SignedBetaSubmissionPolicy(() => (lease, Pem, "device", Issued), new Fixtures.Clock()).EnsureAllowedAsync(batch);

        await Ensure(Sign(Legacy()));
        await Assert.ThrowsAsync<DomainValidationException>(() => Ensure(Sign(Legacy(maxImpressions: 7))));
        await Assert.ThrowsAsync<DomainValidationException>(() => Ensure(Sign(Legacy(maxCopies: 1))));
    }

    [Fact]
    public async Task Renewal_loop_records_renewed_skipped_denied_and_deferred_turns()
    {
        async Task<RenewalOutcome> Turn(bool eligible, Func<Task> renew) =>
            await new LicenseRenewalLoop(_ => Task.FromResult(eligible), _ => renew()).RunOnceAsync();

        Assert.Equal((true, LicenseRenewalResult.Renewed), Pair(await Turn(true, () => Task.CompletedTask)));
        Assert.Equal((true, LicenseRenewalResult.Skipped), Pair(await Turn(false, () => throw new InvalidOperationException())));
        Assert.Equal((false, LicenseRenewalResult.Denied), Pair(await Turn(true, () => throw new DomainValidationException("BETA_EXPIRED"))));
        Assert.Equal((false, LicenseRenewalResult.Deferred), Pair(await Turn(true, () => throw new DomainValidationException("ACTIVATION_HTTP_503"))));

        var gate = new TaskCompletionSource();
        var loop = new LicenseRenewalLoop(_ => Task.FromResult(true), _ => gate.Task);
        var running = loop.RunOnceAsync();
        Assert.Equal((false, LicenseRenewalResult.Skipped), Pair(await loop.RunOnceAsync()));
        gate.SetResult();
        Assert.Equal(LicenseRenewalResult.Renewed, (await running).Result);

        static (bool, LicenseRenewalResult) Pair(RenewalOutcome outcome) => (outcome.Completed, outcome.Result);
    }
}

public class DiagnosticSanitizerTests
{
    private static readonly DiagnosticContext Context = new(new Version(1, 2, 3), new Version(10, 0, 19045), "microsoft print to pdf",
        "driver6:1:abcdef0123456789:ABCDEF0123456789", DiagnosticConnectionKind.Usb, ChildJobStatus.Submitted, (ChildJobStatus)99);

    [Fact]
    public void Capture_keeps_only_allowlisted_values()
    {
        var sanitizer = new DiagnosticSanitizer();
        var captured = sanitizer.Capture(new InvalidOperationException("C:\\Users\\secret\\file.pdf"), (DiagnosticErrorCode)42, Context);
        Assert.Equal(DiagnosticErrorCode.Unexpected, captured.ErrorCode);
        Assert.Empty(captured.Methods);
        Assert.Equal(("Microsoft Print To PDF", "DRIVER6:1:ABCDEF0123456789:ABCDEF0123456789"), (captured.DriverProduct, captured.DriverVersion));
        Assert.Equal((ChildJobStatus?)ChildJobStatus.Submitted, captured.PreviousState);
        Assert.Null(captured.CurrentState);
        Assert.DoesNotContain("secret", JsonSerializer.Serialize(captured));

        var unlisted = sanitizer.Capture(new Exception(), DiagnosticErrorCode.SpoolerUnavailable, Context with { DriverProduct = "Acme Secret Driver", DriverVersion = "1.0" });
        Assert.Equal((null, null), (unlisted.DriverProduct, unlisted.DriverVersion));
        Assert.Throws<DomainValidationException>(() => sanitizer.Capture(new Exception(), DiagnosticErrorCode.ConnectivityVerification, Context));
    }

    [Fact]
    public void Validate_rejects_events_outside_the_allowlist()
    {
        var valid = new DiagnosticEvent(1, Guid.NewGuid(), "1.2.3", "10.0", DiagnosticErrorCode.SpoolerUnavailable, ["PrintSplitter.Application.PrintExecutionService.StartAsync"]);
        DiagnosticSanitizer.Validate(valid);
        Assert.Throws<DomainValidationException>(() => DiagnosticSanitizer.Validate(valid with { Methods = ["Evil.Type.Method"] }));
        Assert.Throws<DomainValidationException>(() => DiagnosticSanitizer.Validate(valid with { SoftwareVersion = "C:\\path" }));
        Assert.Throws<DomainValidationException>(() => DiagnosticSanitizer.Validate(valid with { DriverProduct = "Acme" }));
        Assert.Throws<DomainValidationException>(() => DiagnosticSanitizer.Validate(valid with { ErrorCode = DiagnosticErrorCode.ConnectivityVerification }));
    }
}

public class McpPathGuardTests
{
    private static string Rejected(Func<string> call) => Assert.Throws<McpOperationException>(call).Code;

    [Fact]
    public void Input_files_must_exist_inside_an_allowed_folder_and_outside_data_and_secrets()
    {
        using var data = new DataRoot();
        var allowed = data.NewDirectory("allowed");
        var file = Fixtures.Pdf(allowed, "a.pdf", 1);
        var outside = Fixtures.Pdf(data.NewDirectory("other"), "b.pdf", 1);
        var inData = Fixtures.Pdf(data.Root, "c.pdf", 1);
        var secrets = Directory.CreateDirectory(Path.Combine(allowed, ".secrets")).FullName;
        string Check(string path) => McpPathGuard.ValidateInputFilePath(path, data.Root, [allowed]);

        Assert.Equal(file, Check(file));
        Assert.Equal(outside, McpPathGuard.ValidateInputFilePath(outside, data.Root, []));
        foreach (var path in new[] { "a.pdf", outside, inData, Path.Combine(allowed, "missing.pdf"), Fixtures.Pdf(secrets, "k.pdf", 1),
                     Path.Combine(allowed, "..", Path.GetFileName(Path.GetDirectoryName(outside)!), "b.pdf"), allowed + "/", file + "\u0001" })
            Assert.Equal(McpErrorCodes.PathNotAllowed, Rejected(() => Check(path)));
    }

    [Fact]
    public void Export_files_need_a_json_or_csv_name_in_an_allowed_or_default_folder()
    {
        using var data = new DataRoot();
        var allowed = data.NewDirectory("allowed");
        var exports = data.NewDirectory("exports");
        string Check(string path, ExportFormat? format = null) => McpPathGuard.ValidateExportDestinationPath(path, data.Root, [allowed], exports, format);

        Assert.Equal(Path.Combine(allowed, "r.JSON"), Check(Path.Combine(allowed, "r.JSON"), ExportFormat.Json));
        Assert.Equal(Path.Combine(exports, "r.csv"), Check(Path.Combine(exports, "r.csv")));
        foreach (var path in new[] { Path.Combine(allowed, "r.json.txt"), Path.Combine(data.NewDirectory("other"), "r.csv"), Path.Combine(data.Root, "r.csv"), allowed })
            Assert.Equal(McpErrorCodes.PathNotAllowed, Rejected(() => Check(path)));
        Assert.Equal(McpErrorCodes.PathNotAllowed, Rejected(() => Check(Path.Combine(allowed, "r.json"), ExportFormat.Csv)));
    }
}

/// <summary>The approval the view model asks of the user, answering the given outcome and counting the questions.</summary>
internal sealed class ApprovalPrompt(McpApprovalOutcome outcome) : IMcpApprovalPrompt
{
    public int Asked { get; private set; }
    public Task<McpApprovalOutcome> RequestPhysicalPrintApprovalAsync(McpPhysicalApprovalRequest request, CancellationToken cancellationToken = default)
    {
        Asked++;
        return Task.FromResult(outcome);
    }
}

/// <summary>The licence status the view model reports before any activation.</summary>
internal sealed class NotActivated : IMcpLicenseStatusProvider
{
    public Task<(string State, string DisplayText, DateTimeOffset? LeaseExpiresAt)> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<(string, string, DateTimeOffset?)>(("NotActivated", "", null));
}

public class McpToolPolicyTests
{
    private sealed class PhysicalGateway : IPrintGateway
    {
        public bool IsSimulation => false;
        public Task<PrintSubmissionResult> SubmitAsync(PrintSubmissionRequest request, CancellationToken cancellationToken = default) => throw new InvalidOperationException("printed");
        public Task<GatewayJobObservation> QueryAsync(string printerId, int windowsJobId, string documentName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<GatewayJobObservation>> FindByDocumentNameAsync(string printerId, string documentName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<long> GetQueuedImpressionsAsync(string printerId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> CancelAsync(string printerId, int windowsJobId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Physical_print_requests_stop_at_policy_licence_or_user_before_anything_prints()
    {
        using var data = new DataRoot();
        var frozen = await Fixtures.FreezeAsync(data);
        var policy = new McpPolicySnapshot(true, true, 30, [], data.Root, data.Root, false, "1.0.0");
        var lease = (SignedBetaLease?)null;
        var prompt = new ApprovalPrompt(McpApprovalOutcome.DeclinedByUser);
        var facade = new McpWorkspaceFacade(() => policy, data.Store, new SourceArchive(data.Paths), new PdfPages(), null!,
            Fixtures.Fleet, Fixtures.Fleet, new PhysicalGateway(), new PhysicalGateway(), new DeterministicSplitPlanner(), null!, null!,
            new SignedBetaSubmissionPolicy(() => (lease, Fixtures.Pem, "device", Fixtures.Issued), new Fixtures.Clock()), null!, prompt, null!);
        async Task<string> Code() => (await Assert.ThrowsAsync<McpOperationException>(() => facade.RequestPhysicalPrintAsync(frozen.Batch.Id, "client"))).Code;

        policy = policy with { Enabled = false };
        Assert.Equal(McpErrorCodes.McpDisabled, await Code());
        policy = policy with { Enabled = true, AllowPhysicalPrintRequests = false };
        Assert.Equal(McpErrorCodes.PhysicalDisabled, await Code());
        policy = policy with { AllowPhysicalPrintRequests = true, SimulationOnly = true };
        Assert.Equal(McpErrorCodes.SimulationOnlyBuild, await Code());
        policy = policy with { SimulationOnly = false };
        Assert.Equal(McpErrorCodes.LicenseRequired, await Code());
        Assert.Equal(0, prompt.Asked);

        // With a verified lease the user is asked; a decline is audited and nothing is submitted.
        lease = Fixtures.Sign(Fixtures.Legacy());
        Assert.Equal(McpErrorCodes.UserDeclined, await Code());
        Assert.Equal(1, prompt.Asked);
        var saved = await data.Store.GetBatchAsync(frozen.Batch.Id);
        Assert.Contains(saved.Events, e => e.EventType == "McpPhysicalDeclined");
        Assert.Empty(saved.Attempts);
        Assert.Equal(BatchStatus.Frozen, saved.Batch.Status);
    }
}
