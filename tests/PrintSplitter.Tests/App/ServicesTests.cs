using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PrintSplitter.App.Services;
using PrintSplitter.Domain;
using PrintSplitter.Tests.Application;

namespace PrintSplitter.Tests.App;

public sealed class ClientLaunchProfileTests
{
    private static string SmokeRoot => Path.Combine(Path.GetTempPath(), "PrintSplitter.Smoke");

    [Theory]
    [InlineData("--smoke-data-root", "not-a-guid")]
    [InlineData("--smoke-data-root", "sibling")]
    [InlineData("--unknown", null)]
    public void Other_roots_and_argument_shapes_are_refused(string flag, string? kind)
    {
        string[] args = kind switch
        {
            "not-a-guid" => [flag, Path.Combine(SmokeRoot, "session")],
            "sibling" => [flag, Path.Combine(Path.GetTempPath(), "PrintSplitter.SmokeX", Guid.NewGuid().ToString("N"))],
            _ => [flag]
        };

        Assert.Throws<InvalidDataException>(() => ClientLaunchProfile.Parse(args));
    }

    [Fact]
    public void A_smoke_root_reached_through_a_link_is_refused()
    {
        var target = Directory.CreateTempSubdirectory("printsplitter-link-target");
        var link = Path.Combine(SmokeRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(SmokeRoot);
        Directory.CreateSymbolicLink(link, target.FullName);
        try
        {
            var error = Assert.Throws<InvalidDataException>(() => ClientLaunchProfile.Parse(["--smoke-data-root", link]));
            Assert.Contains("reparse", error.Message);
        }
        finally
        {
            Directory.Delete(link);
            target.Delete();
        }
    }

    [Fact]
    public void Only_a_plain_release_start_turns_simulation_off_and_visible_acceptance_needs_a_test_build()
    {
        Assert.False(ClientLaunchProfile.Parse([], developmentBuild: false).SimulationOnly);
        Assert.True(ClientLaunchProfile.Parse([], developmentBuild: true).SimulationOnly);
        Assert.True(ClientLaunchProfile.Parse([], developmentBuild: false, internalBetaBuild: true).SimulationOnly);

        var session = Path.Combine(Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PrintSplitter.VisibleAcceptance")), Guid.NewGuid().ToString("N"));
        Assert.Throws<InvalidDataException>(() => ClientLaunchProfile.Parse(["--visible-acceptance-data-root", session], developmentBuild: false));
        var visible = ClientLaunchProfile.Parse(["--visible-acceptance-data-root", session], developmentBuild: true);
        Assert.True(visible.VisibleAcceptance && visible.SimulationOnly && !visible.SmokeTest);
        Assert.Throws<InvalidDataException>(() => ClientLaunchProfile.Parse(
            ["--visible-acceptance-data-root", session + Path.DirectorySeparatorChar], developmentBuild: true));
    }
}

public sealed class PrinterModelCatalogTests
{
    private static PrinterCapabilityProfile Printer(string driver, string? hardwareId = null) =>
        Printers.Profile("id") with { DriverName = driver, DriverHardwareId = hardwareId };

    private static byte[] Table(params object[] models) => JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, version = 7, models });

    private static object Row(string brand, string model, string technology = "Laser", string[]? aliases = null, string[]? ids = null) =>
        new { brand, model, technology, driverAliases = aliases ?? [brand + " " + model], hardwareIds = ids ?? Array.Empty<string>() };

    [Fact]
    public void The_built_in_table_matches_an_installed_driver_to_one_model()
    {
        var model = PrinterModelCatalog.BuiltIn.Match(Printer("  brother hl-l2350dw SERIES "));

        Assert.NotNull(model);
        Assert.Equal("Brother HL-L2350DW", model.DisplayName);
        Assert.Equal(PrinterTechnology.Laser, model.Technology);
        Assert.Null(PrinterModelCatalog.BuiltIn.Match(Printer("Unlisted Driver")));
    }

    [Fact]
    public void A_driver_that_matches_two_models_matches_none()
    {
        var catalog = PrinterModelCatalog.Parse(Table(
            Row("Acme", "A1", aliases: ["Shared Driver"]),
            Row("Acme", "A2", aliases: ["Other"], ids: ["USB\\ACME_A2"])));

        Assert.Null(catalog.Match(Printer("Shared Driver", "USB\\ACME_A2")));
        Assert.Equal("Acme A2", catalog.Match(Printer("Unknown", "usb\\acme_a2"))!.DisplayName);
    }

    [Theory]
    [InlineData("unknown-technology")]
    [InlineData("duplicate-name")]
    [InlineData("control-character")]
    public void Any_invalid_row_rejects_the_whole_table(string fault)
    {
        byte[] table = fault switch
        {
            "unknown-technology" => Table(Row("Acme", "A1"), Row("Acme", "A2", technology: "Unknown")),
            "duplicate-name" => Table(Row("Acme", "X1"), Row("ACME", "x1")),
            _ => Table(Row("Acme", "A1", aliases: ["tab\there"]))
        };

        Assert.Throws<InvalidDataException>(() => PrinterModelCatalog.Parse(table));
    }

    [Fact]
    public void A_downloaded_table_is_accepted_only_with_its_signature_and_published_index()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var data = Table(Row("Acme", "A1"));
        byte[] Signed(byte[] content) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            data = Convert.ToBase64String(content),
            signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes("printsplitter-printer-models-v1\0").Concat(content).ToArray(),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        });
        var file = Signed(data);
        var publicKey = key.ExportSubjectPublicKeyInfoPem();
        var index = PrinterModelCatalog.ReadIndex(JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, version = 7, sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant() }));

        Assert.Equal(7, PrinterModelCatalog.Verify(file, index, publicKey).Version);

        var tampered = JsonSerializer.SerializeToUtf8Bytes(new
        {
            data = Convert.ToBase64String(Table(Row("Acme", "A9"))),
            signature = JsonDocument.Parse(file).RootElement.GetProperty("signature").GetString()
        });
        Assert.Throws<InvalidDataException>(() => PrinterModelCatalog.Verify(tampered, null, publicKey));
        Assert.Throws<InvalidDataException>(() => PrinterModelCatalog.Verify(Signed(Table(Row("Acme", "A2"))), index, publicKey));
        Assert.Throws<InvalidDataException>(() => PrinterModelCatalog.Verify(file, index with { Version = 8 }, publicKey));
        Assert.Throws<InvalidDataException>(() => PrinterModelCatalog.Verify(file, index, PrinterModelCatalog.PublicKeyPem));
    }
}
