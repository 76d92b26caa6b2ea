/*
 * Persists the language preference as a small JSON object with a Language property, in a fixed
 * file name inside a caller-given directory. Load returns auto instead of throwing when the file
 * is missing, oversized, unreadable or malformed, and normalizes whatever it reads. SaveAsync
 * writes a uniquely named temporary file beside the target and then moves it over the target, so a
 * reader sees either the old or the new complete file.
 */
using System.Text.Json;

namespace PrintSplitter.Domain.Localization;

public static class LanguagePreferenceStore
{
    public const string FileName = "language-preference.json";

    public static string GetPath(string directory)
        => Path.Combine(directory, FileName);

    public static string Load(string directory)
    {
        // Only I/O, access and JSON errors are swallowed; other exceptions, such as one from a
        // null directory, still propagate.
        try
        {
            var path = GetPath(directory);
            if (!File.Exists(path))
            {
                return AppLocalization.AutoLanguageCode;
            }

            var info = new FileInfo(path);
            // Files above 4096 bytes are treated as invalid and never parsed.
            if (info.Length > 4096)
            {
                return AppLocalization.AutoLanguageCode;
            }

            using var stream = File.OpenRead(path);
            // Names match case-insensitively; a JSON null yields a null payload, which
            // NormalizePreference turns into auto.
            var payload = JsonSerializer.Deserialize<Payload>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            return AppLocalization.NormalizePreference(payload?.Language);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return AppLocalization.AutoLanguageCode;
        }
    }

    public static async Task SaveAsync(
        string directory,
        string? preference,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        var normalized = AppLocalization.NormalizePreference(preference);
        var target = GetPath(directory);
        // The GUID gives each concurrent save its own file, and CreateNew fails rather than
        // overwrite an existing name.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                useAsync: true))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    new Payload(normalized),
                    new JsonSerializerOptions { WriteIndented = true },
                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // Removes the leftover file when serialization, cancellation or the move fails; after
            // a successful move it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private sealed record Payload(string Language);
}
