/*
 * Validates file paths the assistant asks to read or write. Each method either returns a
 * normalized absolute path or throws a PATH_NOT_ALLOWED McpOperationException with a reason. Both
 * public entry points first run ValidateCommonPathRules, which requires a non-empty local absolute
 * path, refuses control characters, secrets, the data root and system folders, and walks the path
 * looking for links. They then apply the allowed-directory check. An input path must also name an
 * existing file that is neither a directory nor a reparse point. An export path must end in .json
 * or .csv and need not exist yet. The class keeps no state; everything comes from the arguments.
 */
using System.IO;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Application.Mcp;

public static class McpPathGuard
{
    /// <summary>
    /// Matched case-insensitively against every segment of the normalized path, so any path passing
    /// through such a folder is refused.
    /// </summary>
    private const string SecretsSegment = ".secrets";
    /// <summary>
    /// Refused as the final file name in any folder, compared without regard to case.
    /// </summary>
    private const string DeviceKeyFileName = "device-key.dpapi";

    /// <summary>
    /// Order is common rules, allowed folders, then existence and attributes, so a path breaking
    /// the rules is refused before its existence is reported.
    /// </summary>
    public static string ValidateInputFilePath(
        string rawPath,
        string dataRoot,
        IReadOnlyList<string> allowedDirectories)
    {
        var fullPath = ValidateCommonPathRules(rawPath, dataRoot);
        // No default export folder is passed, so input files must sit strictly inside a configured
        // allowed directory, or anywhere when that list is empty or null.
        EnsureAllowedDirectory(fullPath, allowedDirectories, defaultExportDirectory: null);

        if (!File.Exists(fullPath))
        {
            throw PathRejected("target file does not exist");
        }

        FileAttributes attributes;
        try
        {
            // A file that disappears or is locked after the existence check yields a rejection
            // here instead of an unhandled IO error.
            attributes = File.GetAttributes(fullPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw PathRejected($"unable to inspect target file ({exception.GetType().Name})");
        }

        if ((attributes & FileAttributes.Directory) != 0)
        {
            throw PathRejected("target path must be a file, not a directory");
        }

        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw PathRejected("reparse points and symbolic links are not allowed");
        }

        return fullPath;
    }

    /// <summary>
    /// Returns the normalized path of an export file that may not exist yet; expectedFormat narrows
    /// the accepted extension, and null accepts either .json or .csv.
    /// </summary>
    public static string ValidateExportDestinationPath(
        string rawPath,
        string dataRoot,
        IReadOnlyList<string> allowedDirectories,
        string defaultExportDirectory,
        ExportFormat? expectedFormat = null)
    {
        var fullPath = ValidateCommonPathRules(rawPath, dataRoot);

        // The common rules only refuse paths written with a trailing separator, so an existing
        // directory named without one is caught here.
        if (Directory.Exists(fullPath))
        {
            throw PathRejected("export destination must be a file path, not an existing directory");
        }

        // GetDirectoryName gives null for a root path, which is refused here.
        var parent = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(parent))
        {
            throw PathRejected("export destination has no valid parent directory");
        }

        var extension = Path.GetExtension(fullPath);
        // Example: Json with out.JSON passes because case is ignored; out.json.txt yields .txt and
        // fails; any ExportFormat value other than Json or Csv fails through the discard arm.
        var validExtension = expectedFormat switch
        {
            ExportFormat.Json => string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase),
            ExportFormat.Csv => string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase),
            null => string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase)
                || string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase),
            _ => false
        };

        if (!validExtension)
        {
            // Builds only the message text; an unrecognised format value shares the wording of the
            // null case.
            var expected = expectedFormat switch
            {
                ExportFormat.Json => ".json",
                ExportFormat.Csv => ".csv",
                _ => ".json or .csv"
            };

            throw PathRejected($"export file extension must be {expected}");
        }

        // Checked after the extension, and unlike inputs the default export directory is also
        // accepted, though only when the allowed list is non-empty.
        EnsureAllowedDirectory(fullPath, allowedDirectories, defaultExportDirectory);
        return fullPath;
    }

    /// <summary>
    /// Returns the path after Trim and GetFullPath, so relative segments are resolved before any
    /// folder comparison.
    /// </summary>
    private static string ValidateCommonPathRules(string rawPath, string dataRoot)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            throw PathRejected("path is empty");
        }

        // Scans the untrimmed text, so a leading or trailing tab or newline is refused rather than
        // silently removed by Trim.
        foreach (var character in rawPath)
        {
            if (char.IsControl(character))
            {
                throw PathRejected("path contains control characters");
            }
        }

        var candidate = rawPath.Trim();
        // Catches \\server\share, //server and \??\ forms before qualification is tested.
        if (IsUncOrDevicePath(candidate))
        {
            throw PathRejected("UNC and device paths are not allowed");
        }

        if (!Path.IsPathFullyQualified(candidate))
        {
            throw PathRejected("path must be an absolute local path");
        }

        // On Windows only drive-letter paths pass: C:\data\a.csv is accepted, while anything
        // lacking a letter, a colon and a separator in its first three characters fails.
        if (OperatingSystem.IsWindows())
        {
            if (candidate.Length < 3
                || !char.IsAsciiLetter(candidate[0])
                || candidate[1] != ':'
                || (candidate[2] != '\\' && candidate[2] != '/'))
            {
                throw PathRejected("path must use a local drive letter");
            }

            // Any colon after the drive colon is refused; C:\out\a.csv:extra has a second colon at
            // index 12 and fails.
            if (candidate.IndexOf(':', 2) >= 0)
            {
                throw PathRejected("alternate data streams are not allowed");
            }
        }

        // A trailing separator, as in C:\exports\, names a directory rather than a file and is
        // refused.
        if (candidate.EndsWith(Path.DirectorySeparatorChar) || candidate.EndsWith(Path.AltDirectorySeparatorChar))
        {
            throw PathRejected("path must point to a file, not a directory");
        }

        string fullPath;
        try
        {
            // Collapses . and .. segments, so C:\allowed\..\Windows\a.json becomes
            // C:\Windows\a.json and is then caught by the system-folder check.
            fullPath = Path.GetFullPath(candidate);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw PathRejected($"path could not be normalized ({exception.GetType().Name})");
        }

        // Re-checked on the resolved form, since that, not the raw text, is what later comparisons
        // and the caller use.
        if (IsUncOrDevicePath(fullPath) || !Path.IsPathFullyQualified(fullPath))
        {
            throw PathRejected("normalized path is not a valid local path");
        }

        var fileName = Path.GetFileName(fullPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw PathRejected("path must include a file name");
        }

        if (string.Equals(fileName, DeviceKeyFileName, StringComparison.OrdinalIgnoreCase))
        {
            throw PathRejected("access to device key material is forbidden");
        }

        // Splits on both separator kinds; empty entries from doubled separators are dropped.
        var segments = fullPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var segment in segments)
        {
            if (string.Equals(segment, SecretsSegment, StringComparison.OrdinalIgnoreCase))
            {
                throw PathRejected("access to .secrets directory is forbidden");
            }
        }

        // Refuses the data root and everything under it, and allowEqual true covers the root
        // itself; a blank or unusable data root skips this check.
        if (!string.IsNullOrWhiteSpace(dataRoot)
            && TryNormalizeDirectory(dataRoot, out var normalizedDataRoot)
            && IsPathUnderDirectory(fullPath, normalizedDataRoot, allowEqual: true))
        {
            throw PathRejected("access to PrintSplitter internal data directory is forbidden");
        }

        // The special folders are resolved again on every call; one that resolves to nothing is
        // never compared.
        foreach (var forbiddenDirectory in GetForbiddenSystemDirectories())
        {
            if (IsPathUnderDirectory(fullPath, forbiddenDirectory, allowEqual: true))
            {
                throw PathRejected("access to Windows system directories is forbidden");
            }
        }

        // Runs last, so only a path that passed every textual rule touches the file system.
        EnsureNoReparsePointsInHierarchy(fullPath);
        return fullPath;
    }

    /// <summary>
    /// Empty or null allowedDirectories means no restriction. Otherwise the path must lie strictly
    /// inside an allowed directory or, when given, the default export directory; allowEqual false
    /// means the directory itself does not count.
    /// </summary>
    private static void EnsureAllowedDirectory(
        string fullPath,
        IReadOnlyList<string> allowedDirectories,
        string defaultExportDirectory)
    {
        if (allowedDirectories is null || allowedDirectories.Count == 0)
        {
            return;
        }

        foreach (var directory in allowedDirectories)
        {
            // Entries that fail normalization, such as blank or relative ones, are skipped rather
            // than failing the whole check.
            if (TryNormalizeDirectory(directory, out var normalizedDirectory)
                && IsPathUnderDirectory(fullPath, normalizedDirectory, allowEqual: false))
            {
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(defaultExportDirectory)
            && TryNormalizeDirectory(defaultExportDirectory, out var normalizedDefault)
            && IsPathUnderDirectory(fullPath, normalizedDefault, allowEqual: false))
        {
            return;
        }

        throw PathRejected("path is outside configured allowed directories");
    }

    /// <summary>
    /// Walks from the path up to the drive root, refusing if any existing element is a reparse
    /// point; missing elements are skipped so a new export file or folder can pass.
    /// </summary>
    private static void EnsureNoReparsePointsInHierarchy(string fullPath)
    {
        var current = fullPath;

        while (!string.IsNullOrEmpty(current))
        {
            try
            {
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw PathRejected("reparse points and symbolic links are not allowed");
                }
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // Files can be created later; missing hierarchy entries are skipped.
            }
            catch (McpOperationException)
            {
                // Rethrows the rejection raised just above unchanged, ahead of the general IO
                // handler below.
                throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw PathRejected($"unable to inspect path hierarchy ({exception.GetType().Name})");
            }

            // GetDirectoryName returns null at the root, ending the walk; the equality test also
            // stops on any step that fails to shorten the path.
            var parent = Path.GetDirectoryName(current);
            if (string.IsNullOrEmpty(parent)
                || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = parent;
        }
    }

    /// <summary>
    /// Yields normalized special folders lazily; GetFolderPath returns an empty string for a folder
    /// the platform lacks, and TryNormalizeDirectory drops it.
    /// </summary>
    private static IEnumerable<string> GetForbiddenSystemDirectories()
    {
        var candidates = new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86
        };

        foreach (var candidate in candidates)
        {
            var raw = Environment.GetFolderPath(candidate);
            if (TryNormalizeDirectory(raw, out var normalized))
            {
                yield return normalized;
            }
        }
    }

    /// <summary>
    /// Returns false instead of throwing for blank, UNC, device or relative input; on success the
    /// path is absolute with any trailing separator removed, except on a root such as C:\, whose
    /// separator TrimEndingDirectorySeparator keeps.
    /// </summary>
    private static bool TryNormalizeDirectory(string rawDirectory, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(rawDirectory))
        {
            return false;
        }

        var candidate = rawDirectory.Trim();
        if (IsUncOrDevicePath(candidate))
        {
            return false;
        }

        if (!Path.IsPathFullyQualified(candidate))
        {
            return false;
        }

        try
        {
            normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            return !string.IsNullOrEmpty(normalized);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Appends a separator before the prefix test so a sibling sharing the prefix is not a match:
    /// under C:\Data, C:\Data\a.csv is inside but C:\Database\a.csv is not; case is ignored only on
    /// Windows.
    /// </summary>
    private static bool IsPathUnderDirectory(string fullPath, string normalizedDirectory, bool allowEqual)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        var trimmedPath = Path.TrimEndingDirectorySeparator(fullPath);
        if (string.Equals(trimmedPath, normalizedDirectory, comparison))
        {
            return allowEqual;
        }

        // A root directory already ends in a separator, so no second one is added.
        var prefix = normalizedDirectory.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedDirectory
            : normalizedDirectory + Path.DirectorySeparatorChar;

        return trimmedPath.StartsWith(prefix, comparison);
    }

    private static bool IsUncOrDevicePath(string path)
    {
        // Plain prefix tests; \\?\ and \\.\ forms are also caught by the double-backslash test.
        return path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal)
            || path.StartsWith(@"\??\", StringComparison.Ordinal);
    }

    private static McpOperationException PathRejected(string reason)
    {
        // Every rejection carries the PATH_NOT_ALLOWED code, with the reason inserted into the
        // text formatted from the Mcp.Error.PathNotAllowed key.
        return new McpOperationException("PATH_NOT_ALLOWED", SR.Format("Mcp.Error.PathNotAllowed", reason));
    }
}
