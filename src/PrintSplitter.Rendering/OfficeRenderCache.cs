/*
 * The render cache behind OfficeDocumentNormalizer. A partition per cache key holds copies of a
 * conversion's snapshot and PDF parts, a generation.txt naming the program generation that made
 * them and, written last, manifest.json. Stage copies a run's files into a private incoming
 * folder, TryPublishValidated re-hashes them and moves the folder into place, and CommitManifest
 * writes the manifest. The generation ledger hands out the admission root, and the ownership
 * registry lets one conversion at a time work on a partition.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

internal sealed class OfficeRenderCache(string current)
{
    internal static OfficeRenderCache Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrintSplitter", "OfficeRenderCache"));
    internal string Current { get; } = current;
    internal string PartitionDirectory(string key) => Path.Combine(Current, key);
}

/// <summary>The staged copy of one conversion; Document already names the files where they will be published.</summary>
internal sealed record OfficeCachePlan(string StagingRoot, string FinalRoot, NormalizedDocument Document);
internal sealed record OfficeCacheStaging(OfficeCachePlan Plan);
internal sealed record OfficeCacheTransaction(string GenerationHash, string Key, string FinalRoot, string StagingRoot);

internal static class OfficeCacheGeneration
{
    private const string Marker = "generation.txt";

    internal static bool TryValidate(string generationHash, string key)
    {
        var marker = Path.Combine(OfficeRenderCache.Default.PartitionDirectory(key), Marker);
        return File.Exists(marker) && File.ReadAllText(marker) == generationHash;
    }

    /// <summary>Copies the snapshot and every part out of the run directory, which stays as the admission journal pinned it.</summary>
    internal static OfficeCacheStaging Stage(string cacheRoot, string generationHash, string key, string sourceRoot, NormalizedDocument document, string stagingRoot, CancellationToken ct)
    {
        var finalRoot = Path.Combine(cacheRoot, key);
        OfficeDocumentNormalizer.EnsureInside(cacheRoot, stagingRoot);
        Directory.CreateDirectory(stagingRoot);
        string Copy(string path)
        {
            ct.ThrowIfCancellationRequested();
            OfficeDocumentNormalizer.EnsureInside(sourceRoot, path);
            var relative = Path.GetRelativePath(sourceRoot, path);
            var target = Path.Combine(stagingRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(path, target);
            return Path.Combine(finalRoot, relative);
        }
        var provenance = document.Provenance with { OriginalSnapshotPath = Copy(document.Provenance.OriginalSnapshotPath) };
        var parts = document.Parts.Select(part => part with { FixedDocumentPath = Copy(part.FixedDocumentPath) }).ToArray();
        File.WriteAllText(Path.Combine(stagingRoot, Marker), generationHash);
        return new(new(stagingRoot, finalRoot, document with { Provenance = provenance, Parts = parts }));
    }

    /// <summary>Refuses a plan of another generation or key, or one whose staged parts no longer hash as recorded.</summary>
    internal static bool TryPublishValidated(string cacheRoot, string generationHash, string key, OfficeCachePlan plan, CancellationToken ct)
    {
        if (generationHash != OfficeGenerationLedger.CurrentHash || plan.FinalRoot != Path.Combine(cacheRoot, key)
            || plan.Document.Parts.Any(part => OfficeWorkerEvidence.Hash(Path.Combine(plan.StagingRoot, Path.GetRelativePath(plan.FinalRoot, part.FixedDocumentPath)), ct) != part.Sha256))
            return false;
        // A partition left without a valid manifest is replaced whole.
        if (Directory.Exists(plan.FinalRoot)) Directory.Delete(plan.FinalRoot, true);
        Directory.Move(plan.StagingRoot, plan.FinalRoot);
        return true;
    }

    internal static void CommitManifest(OfficeCacheTransaction transaction, NormalizedDocument published)
    {
        var manifest = Path.Combine(transaction.FinalRoot, "manifest.json");
        File.WriteAllBytes(manifest + ".pending", JsonSerializer.SerializeToUtf8Bytes(published, OfficeJsonContext.Default.NormalizedDocument));
        File.Move(manifest + ".pending", manifest, true);
        if (Directory.Exists(transaction.StagingRoot)) Directory.Delete(transaction.StagingRoot, true);
    }
}

/// <summary>One program generation working in one admission root.</summary>
internal sealed record OfficeGeneration(string GenerationRoot, string GenerationHash)
{
    internal OfficeAdmissionLease AcquireAdmission() => OfficeAdmissionLease.Acquire(GenerationRoot);
}

internal static class OfficeGenerationLedger
{
    /// <summary>Changes with every build of this assembly, so a new program never serves an older program's cache.</summary>
    internal static string CurrentHash { get; } = Convert.ToHexString(SHA256.HashData(typeof(OfficeGenerationLedger).Assembly.ManifestModule.ModuleVersionId.ToByteArray()));

    internal static Task<OfficeGeneration> AcquireAsync(string root, CancellationToken ct) => Task.Run(() =>
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Directory.CreateDirectory(full);
        return new OfficeGeneration(full, CurrentHash);
    }, ct);
}

internal sealed record OfficeRuntimeOwner(string GenerationRoot, string Key);

internal static class OfficeRuntimeOwnershipRegistry
{
    private static readonly ConcurrentDictionary<string, (OfficeRuntimeOwner Owner, Guid Token)> Owners = new(StringComparer.OrdinalIgnoreCase);

    internal static bool TryRegister(string partition, OfficeRuntimeOwner owner, out Guid token)
    {
        token = Guid.NewGuid();
        return Owners.TryAdd(partition, (owner, token));
    }

    internal static void Release(string partition, Guid token)
    {
        if (Owners.TryGetValue(partition, out var entry) && entry.Token == token) Owners.TryRemove(new(partition, entry));
    }
}

[JsonSerializable(typeof(NormalizedDocument))]
[JsonSerializable(typeof(OfficeWorkerRequest))]
internal sealed partial class OfficeJsonContext : JsonSerializerContext;
