/*
 * Keeps each saved print task template as one JSON file, named by its Id, under TaskTemplates in
 * the data root, the way PrinterOutputProfileStore keeps output profiles: a save writes a .pending
 * file, flushes it and renames it without overwrite; a load reads every .json file back, checks
 * its size, content and name, and leaves out a file that can't be read or fails a check.
 */
using System.Text.Json;
using PrintSplitter.Domain;

namespace PrintSplitter.Infrastructure;

/// <summary>Settings, grouping and copies that the wizard saves under a name and applies to a source.</summary>
public sealed record PrintTaskTemplate(Guid Id, string Name, PrintSettings Settings, PrintGrouping Grouping, int Copies);

public sealed class TaskTemplateStore(string dataRoot)
{
    private readonly string _directory = Path.Combine(Path.GetFullPath(dataRoot), "TaskTemplates");

    public async Task SaveAsync(PrintTaskTemplate template, CancellationToken ct = default)
    {
        Validate(template);
        Directory.CreateDirectory(_directory);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(template);
        if (bytes.Length > 65_536) throw new InvalidDataException("TASK_TEMPLATE_TOO_LARGE");
        var target = Path.Combine(_directory, $"{template.Id:N}.json");
        var temporary = Path.Combine(_directory, $"{template.Id:N}.{Guid.NewGuid():N}.pending");
        await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, target, false);
    }

    /// <summary>Returns the readable, valid templates ordered by name, then by Id.</summary>
    public async Task<IReadOnlyList<PrintTaskTemplate>> LoadAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_directory)) return [];
        var files = Directory.GetFiles(_directory, "*.json");
        if (files.Length > 1_000) throw new InvalidDataException("TASK_TEMPLATE_TOO_MANY");
        var result = new List<PrintTaskTemplate>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (new FileInfo(file).Length > 65_536) throw new InvalidDataException("TASK_TEMPLATE_TOO_LARGE");
                var template = JsonSerializer.Deserialize<PrintTaskTemplate>(await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false))
                    ?? throw new InvalidDataException("TASK_TEMPLATE_EMPTY");
                Validate(template);
                if (Path.GetFileNameWithoutExtension(file) != template.Id.ToString("N"))
                    throw new InvalidDataException("TASK_TEMPLATE_ID_MISMATCH");
                result.Add(template);
            }
            // A file that can't be read or fails these checks is left out; the others still load.
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { }
        }
        return result.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(t => t.Id).ToArray();
    }

    private static void Validate(PrintTaskTemplate template)
    {
        if (template.Id == Guid.Empty || string.IsNullOrWhiteSpace(template.Name) || template.Settings is null ||
            template.Grouping is null || template.Copies < 1)
            throw new InvalidDataException("TASK_TEMPLATE_INVALID");
        // Settings that fail their own check count as invalid template data, the failure the
        // wizard and the MCP template reader catch.
        try { template.Settings.Validate(); }
        catch (DomainValidationException) { throw new InvalidDataException("TASK_TEMPLATE_INVALID"); }
    }
}
