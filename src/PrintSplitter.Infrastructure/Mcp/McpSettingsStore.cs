/*
 * Reads and writes the MCP settings record as indented JSON in one file under a data root. Loading
 * returns defaults when the file is missing. It rejects oversized files, both by their reported
 * length and while reading. The same Validate runs before every save and after every load, so
 * invalid values are rejected both ways. Saving writes a uniquely named temp file beside the
 * target, flushes it to disk, then moves it over the target. Both directions refuse to pass
 * through reparse points, checking the file itself and each existing ancestor directory.
 */
using System.Text.Json;

namespace PrintSplitter.Infrastructure.Mcp;

/// <summary>
/// Loads and atomically persists <see cref="McpSettings"/> to <c>mcp-settings.json</c> under a data root.
/// </summary>
public sealed class McpSettingsStore
{
    /// <summary>
    /// Maximum accepted size of the settings file in bytes.
    /// </summary>
    public const int MaxFileBytes = 65_536;

    private const string SettingsFileName = "mcp-settings.json";

    /// <summary>
    /// Case-insensitive matching lets a hand-edited file with differently cased keys still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static readonly char[] InvalidPathChars = Path.GetInvalidPathChars();

    private readonly string _dataRoot;
    private readonly string _settingsPath;

    /// <summary>
    /// Uses an explicit data root; the caller owns root resolution policy.
    /// </summary>
    public McpSettingsStore(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        // Resolved once to an absolute path, so later changes to the working directory do not move
        // the file.
        _dataRoot = Path.GetFullPath(dataRoot);
        _settingsPath = Path.Combine(_dataRoot, SettingsFileName);
    }

    /// <summary>
    /// Full path to the persisted settings file.
    /// </summary>
    public string SettingsPath => _settingsPath;

    /// <summary>
    /// Loads settings; when the file is absent, defaults are returned.
    /// </summary>
    public async Task<McpSettings> LoadAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Runs before the existence check, so a link at the settings path is refused rather than
        // followed.
        EnsureNoReparsePoints(_settingsPath);

        if (!File.Exists(_settingsPath))
        {
            return McpSettings.Default;
        }

        var info = new FileInfo(_settingsPath);

        // Quick rejection based on the reported length; ReadBoundedAsync enforces the same limit
        // again in case the file grows before it is read.
        if (info.Length > MaxFileBytes)
        {
            throw new InvalidDataException($"MCP settings file exceeds maximum allowed size of {MaxFileBytes} bytes.");
        }

        await using var stream = new FileStream(
            _settingsPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        var bytes = await ReadBoundedAsync(stream, MaxFileBytes, ct).ConfigureAwait(false);
        McpSettings? settings;

        try
        {
            // A document holding only JSON null deserializes to null and is rejected below.
            settings = JsonSerializer.Deserialize<McpSettings>(bytes, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("MCP settings file contains invalid JSON.", ex);
        }

        if (settings is null)
        {
            throw new InvalidDataException("MCP settings file is empty.");
        }

        // Loaded data is validated too, so an out-of-range timeout on disk surfaces as
        // InvalidDataException instead of reaching callers.
        Validate(settings);
        return settings;
    }

    /// <summary>
    /// Writes settings atomically: write to a temp file on the same volume, then replace.
    /// </summary>
    public async Task SaveAsync(McpSettings settings, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Validated before anything touches the disk, so invalid settings leave the existing file
        // unchanged.
        Validate(settings);
        ct.ThrowIfCancellationRequested();

        // The root is checked before CreateDirectory so it is not created through a link; the file
        // path is checked after, once the directory exists.
        EnsureNoReparsePoints(_dataRoot);
        Directory.CreateDirectory(_dataRoot);
        EnsureNoReparsePoints(_settingsPath);

        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings, JsonOptions);

        if (bytes.Length > MaxFileBytes)
        {
            throw new InvalidDataException($"Serialized MCP settings exceed maximum allowed size of {MaxFileBytes} bytes.");
        }

        // A fresh Guid for each save keeps concurrent saves from sharing a temp file, and
        // CreateNew fails rather than overwrite one.
        var tempPath = Path.Combine(_dataRoot, $"mcp-settings.{Guid.NewGuid():N}.tmp");

        try
        {
            await using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                // FlushAsync only empties the stream buffer; Flush(true) also asks the OS to write
                // the data to the device before the move.
                stream.Flush(flushToDisk: true);
            }

            ct.ThrowIfCancellationRequested();
            // Checked again right before the move, since the target may have changed while the
            // temp file was being written.
            EnsureNoReparsePoints(_settingsPath);
            // Moving within the same directory replaces the target as a whole rather than
            // rewriting it in place.
            File.Move(tempPath, _settingsPath, overwrite: true);
        }
        catch
        {
            // Any failure, including cancellation, removes the temp file before rethrowing; a
            // failed delete is ignored.
            TryDeleteFile(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Validates schema version, timeout bounds, and allowed directory list shape.
    /// </summary>
    public static void Validate(McpSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (settings.SchemaVersion != McpSettings.CurrentSchemaVersion)
        {
            throw new InvalidDataException(
                $"Unsupported MCP settings SchemaVersion '{settings.SchemaVersion}'. Expected {McpSettings.CurrentSchemaVersion}.");
        }

        // The range is inclusive: 10 and 300 pass, while 9 and 301 throw.
        if (settings.ApprovalTimeoutSeconds < McpSettings.MinApprovalTimeoutSeconds ||
            settings.ApprovalTimeoutSeconds > McpSettings.MaxApprovalTimeoutSeconds)
        {
            throw new InvalidDataException(
                $"MCP ApprovalTimeoutSeconds must be between {McpSettings.MinApprovalTimeoutSeconds} and {McpSettings.MaxApprovalTimeoutSeconds}.");
        }

        // The constructor replaces null with an empty list, but an init assignment of null
        // bypasses it, so null is checked here.
        if (settings.AllowedDirectories is null)
        {
            throw new InvalidDataException("MCP AllowedDirectories must not be null.");
        }

        foreach (var directory in settings.AllowedDirectories)
        {
            ValidateAllowedDirectory(directory);
        }
    }

    private static void ValidateAllowedDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidDataException("MCP AllowedDirectories cannot contain empty or whitespace paths.");
        }

        if (directory.Any(char.IsControl) || directory.IndexOfAny(InvalidPathChars) >= 0)
        {
            throw new InvalidDataException("MCP AllowedDirectories contains invalid or control characters.");
        }

        // Checked before the fully-qualified test because a path such as \\server\share counts as
        // fully qualified on Windows.
        if (directory.StartsWith(@"\\", StringComparison.Ordinal) || directory.StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidDataException("MCP AllowedDirectories cannot contain UNC or device paths.");
        }

        if (!Path.IsPathFullyQualified(directory))
        {
            throw new InvalidDataException("MCP AllowedDirectories entries must be fully-qualified local paths.");
        }

        // Requires a drive letter, a colon and a separator as the first three characters, so both
        // C:\Maps and C:/Maps pass.
        if (OperatingSystem.IsWindows() &&
            (directory.Length < 3 ||
             !char.IsAsciiLetter(directory[0]) ||
             directory[1] != ':' ||
             (directory[2] != '\\' && directory[2] != '/')))
        {
            throw new InvalidDataException("MCP AllowedDirectories entries must be local drive-qualified paths.");
        }

        try
        {
            // The result is discarded; the call only brings out path errors the earlier checks
            // missed, rethrown as InvalidDataException.
            _ = Path.GetFullPath(directory);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidDataException("MCP AllowedDirectories contains an invalid path.", ex);
        }
    }

    /// <summary>
    /// Enforces the size limit on the bytes actually read. With maxBytes 65,536, a file of exactly
    /// 65,536 bytes loads. Once the buffer holds that much, any further non-empty read throws.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int maxBytes, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];

        while (true)
        {
            var read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false);

            if (read == 0)
            {
                break;
            }

            if (buffer.Length + read > maxBytes)
            {
                throw new InvalidDataException($"MCP settings file exceeds maximum allowed size of {maxBytes} bytes.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Checks the path itself, where a missing file is allowed, then every existing ancestor up to
    /// the volume root; a reparse point anywhere throws IOException.
    /// </summary>
    private static void EnsureNoReparsePoints(string path)
    {
        var fullPath = Path.GetFullPath(path);
        CheckSinglePathNotReparsePoint(fullPath);
        var current = Path.GetDirectoryName(fullPath);

        while (current is not null)
        {
            // Ancestors that do not exist yet are skipped, which lets SaveAsync check the root
            // before creating it.
            if (File.Exists(current) || Directory.Exists(current))
            {
                var attributes = File.GetAttributes(current);

                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("MCP settings storage cannot traverse reparse points or symbolic links.");
                }
            }

            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// A missing file or directory is not an error here; only an existing reparse point throws.
    /// </summary>
    private static void CheckSinglePathNotReparsePoint(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);

            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("MCP settings file cannot be a reparse point or symbolic link.");
            }
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    /// <summary>
    /// Best-effort cleanup that swallows every exception, so the caller sees the original failure.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
