/*
 * Keeps each printer output profile as one JSON file, named by its Id, under OutputProfiles in the
 * data root. SaveAsync writes to a unique .pending file, flushes it to disk and renames it without
 * overwrite, so an existing profile is never replaced. LoadAsync reads every .json file back and
 * checks its size, content and name. Both methods go through EnsureNoLinks so that no link in the
 * path is followed.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using System.Text.Json;

namespace PrintSplitter.Infrastructure;

/// <summary>
/// Local-only store for the immutable output facts of a named printer.
/// A profile identifies routing evidence, not consent to print.
/// </summary>
public sealed class PrinterOutputProfileStore(string dataRoot)
{
    private readonly string _directory = Path.Combine(
        Path.GetFullPath(dataRoot),
        "OutputProfiles");

    public async Task SaveAsync(
        PrinterOutputProfile profile,
        CancellationToken ct = default)
    {
        profile.Validate();
        ct.ThrowIfCancellationRequested();
        // The check runs both before and after the directory is created, so a link already in
        // place or one present at the created path is rejected.
        EnsureNoLinks(_directory); Directory.CreateDirectory(_directory); EnsureNoLinks(_directory);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(profile);
        // Records over 64 KiB are refused on save, the same limit LoadAsync enforces when reading.
        if (bytes.Length > 65_536)
            throw new InvalidDataException(SR.Get("Infra.OutputProfile.ExceedsLimit"));
        var target = Path.Combine(_directory, $"{profile.Id:N}.json");
        if (File.Exists(target))
            throw new IOException(SR.Get("Infra.OutputProfile.AlreadyExists"));
        var temporary = Path.Combine(_directory,
            $"{profile.Id:N}.{Guid.NewGuid():N}.pending");
        await using (var stream = new FileStream(temporary, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
        {
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }
        // Moving without overwrite also throws if another save created the target after the Exists
        // check.
        ct.ThrowIfCancellationRequested(); File.Move(temporary, target, false);
    }

    public async Task<IReadOnlyList<PrinterOutputProfile>> LoadAsync(
        CancellationToken ct = default)
    {
        EnsureNoLinks(_directory);
        if (!Directory.Exists(_directory))
            return [];
        // The "*.json" pattern skips any leftover .pending files.
        var files = Directory.GetFiles(_directory, "*.json");
        if (files.Length > 1_000)
            throw new InvalidDataException(SR.Get("Infra.OutputProfile.TooManyRecords"));
        var result = new List<PrinterOutputProfile>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested(); EnsureNoLinks(file);
            if (new FileInfo(file).Length > 65_536)
                throw new InvalidDataException(SR.Get("Infra.OutputProfile.ExceedsLimit"));
            var profile = JsonSerializer.Deserialize<PrinterOutputProfile>(
                await File.ReadAllTextAsync(file, ct).ConfigureAwait(false))
                    ?? throw new InvalidDataException(SR.Get("Infra.OutputProfile.Empty"));
            profile.Validate();
            // The file name must equal the Id in N format, so a profile copied under another file
            // name is rejected.
            if (Path.GetFileNameWithoutExtension(file) != profile.Id.ToString("N"))
                throw new InvalidDataException(SR.Get("Infra.OutputProfile.IdMismatch"));
            result.Add(profile);
        }
        // Returns the newest observation first, with equal times ordered by Id so the order is
        // stable.
        return result.OrderByDescending(p => p.ObservedAtUtc)
            .ThenBy(p => p.Id).ToArray();
    }

    /// <summary>Rejects a symbolic link or junction at every existing component.</summary>
    private static void EnsureNoLinks(string path)
    {
        // Walks from the full path up to the root, skipping components that do not exist, so a
        // directory not yet created passes.
        for (var current = Path.GetFullPath(path); current is not null;
             current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(SR.Get("Infra.OutputProfile.SymlinkBlocked"));
        }
    }
}
