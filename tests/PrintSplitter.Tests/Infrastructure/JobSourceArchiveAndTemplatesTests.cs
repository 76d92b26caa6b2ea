using System.Security.Cryptography;
using PrintSplitter.Domain;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.Tests.Infrastructure;

/// <summary>The archive keeps a source only while it matches what was previewed; templates keep only valid settings.</summary>
public sealed class JobSourceArchiveAndTemplatesTests
{
    [Fact]
    public async Task An_office_original_is_archived_under_its_hash_only_while_it_still_matches_the_preview()
    {
        using var data = new DataRoot();
        var input = data.NewDirectory("in");
        var original = Path.Combine(input, "Report.docx");
        File.WriteAllText(original, "package bytes");
        var snapshot = Path.Combine(input, "snapshot.docx");
        File.Copy(original, snapshot);
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(original)));
        var origin = new SourceOriginEvidence(original, snapshot, hash.ToLowerInvariant(), "Wps", "wps.exe", "12", "{}", DateTimeOffset.UtcNow, []);
        var archive = new SourceArchive(data.Paths);
        var batchId = Guid.NewGuid();

        var archived = await archive.ArchiveOriginAsync(batchId, origin);
        Assert.Equal(Path.Combine(data.Paths.BatchesDirectory, batchId.ToString("D"), "originals", hash + ".docx"), archived.OriginalSnapshotPath);
        Assert.True(await archive.VerifyAsync(archived.OriginalSnapshotPath, hash));

        File.AppendAllText(original, " edited");
        await Assert.ThrowsAsync<InvalidDataException>(() => archive.ArchiveOriginAsync(Guid.NewGuid(), origin));
        // The Office file itself is no print source: only its converted PDF is archived.
        await Assert.ThrowsAsync<DomainValidationException>(() => archive.ArchiveAsync(batchId, Guid.NewGuid(), original));
        Assert.False(Directory.Exists(Path.Combine(data.Paths.BatchesDirectory, batchId.ToString("D"), "sources")));
    }

    [Fact]
    public async Task Task_templates_breaking_a_rule_are_refused_valid_ones_load_by_name_and_an_unreadable_file_is_skipped()
    {
        using var data = new DataRoot();
        var store = new TaskTemplateStore(data.Root);
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(new(Guid.NewGuid(), "none", PrintSettings.DefaultA4, new PrintGrouping(), 0)));
        var grouping = new PrintGrouping(PrintGroupingMode.FixedPageSets, 2);
        await store.SaveAsync(new PrintTaskTemplate(Guid.NewGuid(), "b", PrintSettings.DefaultA4, grouping, 3));
        await store.SaveAsync(new PrintTaskTemplate(Guid.NewGuid(), "a", PrintSettings.DefaultA4 with { Collate = false }, new PrintGrouping(), 1));

        var loaded = await store.LoadAsync();
        Assert.Equal(["a", "b"], loaded.Select(t => t.Name));
        Assert.Equal((grouping, 3, PrintSettings.DefaultA4), (loaded[1].Grouping, loaded[1].Copies, loaded[1].Settings));
        File.WriteAllText(Path.Combine(data.Root, "TaskTemplates", Guid.NewGuid().ToString("N") + ".json"), "{ not json");
        Assert.Equal(["a", "b"], (await store.LoadAsync()).Select(t => t.Name));
    }
}
