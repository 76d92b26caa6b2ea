using System.Security.Cryptography;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Infrastructure;
using PrintSplitter.Tests.WindowsPrinting;

namespace PrintSplitter.Tests.Application;

/// <summary>Stands in for the WPF-based CalibrationDocumentGenerator: writes a four-page PDF and reports its hash.</summary>
internal sealed class CalibrationPdf : ICalibrationDocumentGenerator
{
    public Task<CalibrationDocument> CreateAsync(string workDirectory, PrintSettings settings, CancellationToken cancellationToken = default)
    {
        var path = Fixtures.Pdf(Directory.CreateDirectory(workDirectory).FullName, $"calibration-{Guid.NewGuid():N}.pdf", 4);
        return Task.FromResult(new CalibrationDocument(path, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))));
    }
}

public class JobOutputCalibrationTests
{
    private static async Task<(BatchSnapshot Run, PrinterCapabilityProfile Printer)> PrintCalibrationAsync(SimulatedPrinting run)
    {
        await run.Data.Store.InitializeAsync();
        var freezer = new BatchFreezeService(new SourceArchive(run.Data.Paths), new PdfPages(), run.Printers, new DeterministicSplitPlanner(), run.Data.Store);
        var batch = await new CalibrationBatchService(new CalibrationPdf(), freezer, run.Data.Store, run.Printers)
            .CreateAsync(Path.Combine(run.Data.Root, "CalibrationSamples"), "SIM-A", PrintSettings.DefaultA4);
        await run.Execution.StartAsync(new StartBatchCommand(batch.Batch.Id));
        return (await run.Data.Store.GetBatchAsync(batch.Batch.Id), (await run.Printers.GetPrintersAsync()).Single(p => p.PrinterId == "SIM-A"));
    }

    [Fact]
    public async Task A_printed_calibration_registers_the_output_profile_that_guides_later_batches_on_that_queue()
    {
        using var run = new SimulatedPrinting(released: true);
        var (calibration, printer) = await PrintCalibrationAsync(run);
        Assert.Equal(BatchStatus.CompletedReported, calibration.Batch.Status);
        var attempt = Assert.Single(calibration.Attempts);

        var profile = await run.Data.Store.RegisterOutputProfileAsync(calibration.Batch.Id, printer, attempt.Id,
            PrinterOutputProfile.Fingerprint(printer, PrintSettings.DefaultA4), OutputStackOrder.LastPageOnTop, OutputFace.FaceDown, "tray checked");

        var later = await run.FreezeAsync([2], "SIM-A");
        await run.Execution.StartAsync(new StartBatchCommand(later));
        var hint = Assert.Single(await new OutputGuidanceService(run.Data.Store, run.Printers).ReadAsync(await run.Data.Store.GetBatchAsync(later)));
        Assert.Equal((true, profile.Id), (hint.ConfigurationMatched, hint.ObservationId));
        Assert.Equal(profile.Guidance(printer, PrintSettings.DefaultA4), hint.Guidance);
        Assert.NotEqual(SR.Get("Domain.OutputProfile.UnconfirmedOrChanged"), hint.Guidance);
    }

    [Fact]
    public async Task Evidence_is_refused_for_an_earlier_attempt_or_a_changed_driver_and_guidance_then_stops_matching()
    {
        using var run = new SimulatedPrinting(released: true);
        var (calibration, printer) = await PrintCalibrationAsync(run);
        var attempt = Assert.Single(calibration.Attempts);
        var fingerprint = PrinterOutputProfile.Fingerprint(printer, PrintSettings.DefaultA4);
        PrinterOutputProfile Review(BatchSnapshot snapshot, PrinterCapabilityProfile queue, Guid attemptId) => OutputCalibrationEvidence.Review(
            snapshot, queue, attemptId, fingerprint, OutputStackOrder.FirstPageOnTop, OutputFace.FaceUp, "checked", DateTimeOffset.UtcNow);

        var retried = calibration with { Attempts = [attempt, attempt with { Id = Guid.NewGuid(), AttemptNumber = 2 }] };
        Assert.Equal(SR.Get("AppSvc.Calibration.NotReliablyCompleted"),
            Assert.Throws<DomainValidationException>(() => Review(retried, printer, attempt.Id)).Message);
        var updated = printer with { DriverVersion = "simulation-v2" };
        Assert.Equal(SR.Get("AppSvc.Calibration.SourceOrDriverChanged"),
            Assert.Throws<DomainValidationException>(() => Review(calibration, updated, attempt.Id)).Message);

        var profile = Review(calibration, printer, attempt.Id);
        Assert.False(profile.Matches(updated, PrintSettings.DefaultA4));
        Assert.Equal(SR.Get("Domain.OutputProfile.UnconfirmedOrChanged"), profile.Guidance(printer, PrintSettings.DefaultA4 with { Duplex = DuplexMode.TwoSidedLongEdge }));
    }
}
