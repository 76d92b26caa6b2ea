using PrintSplitter.Domain;
using PrintSplitter.WindowsPrinting;
using Profiles = PrintSplitter.Tests.Application.Printers;

namespace PrintSplitter.Tests.WindowsPrinting;

/// <summary>Loading printers reuses a recent list; the refresh command drops it first.</summary>
public sealed class JobPrintersTests
{
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task A_refresh_reads_the_queues_afresh_and_a_read_begun_before_it_is_not_kept()
    {
        var clock = new Clock();
        var reads = 0;
        TaskCompletionSource<IReadOnlyList<PrinterCapabilityProfile>>? held = null;
        var provider = new WindowsPrinterCapabilityProvider(TimeSpan.FromSeconds(2), clock, async _ =>
        {
            var read = ++reads;
            return held is { } wait ? await wait.Task : [Profiles.Profile("Q" + read)];
        });
        async Task<string> QueueAsync() => Assert.Single(await provider.GetPrintersAsync()).PrinterId;

        Assert.Equal("Q1", await QueueAsync());
        Assert.Equal("Q1", await QueueAsync());
        provider.InvalidateCache();
        Assert.Equal("Q2", await QueueAsync());
        clock.Now += TimeSpan.FromSeconds(2);
        Assert.Equal("Q3", await QueueAsync());

        clock.Now += TimeSpan.FromSeconds(2);
        var wait = held = new();
        var early = provider.GetPrintersAsync();
        provider.InvalidateCache();
        held = null;
        wait.SetResult([Profiles.Profile("old")]);
        Assert.Equal("old", Assert.Single(await early).PrinterId);
        Assert.Equal("Q5", await QueueAsync());
    }
}
