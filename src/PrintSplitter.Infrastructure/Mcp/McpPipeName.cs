/*
 * Derives a stable pipe name from a data-root path, so every process using the same root arrives
 * at the same pipe.
 */
using System.Security.Cryptography;
using System.Text;

namespace PrintSplitter.Infrastructure.Mcp;

/// <summary>
/// Deterministic named-pipe name for the shared MCP data root.
/// </summary>
public static class McpPipeName
{
    /// <summary>
    /// Fixed prefix after <c>\\.\pipe\</c>; the hashed segment identifies the data root.
    /// </summary>
    public const string Prefix = "PrintSplitter.Mcp.v1.";

    /// <summary>
    /// Deterministic pipe name derived from the canonicalized data root.
    /// </summary>
    public static string GetPipeName(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);

        // Normalizing makes C:\Data\ and c:\data hash the same, since both become C:\DATA; paths
        // that differ only in case always map to one name.
        var canonicalRoot = Path.GetFullPath(dataRoot)
            .TrimEnd('\\', '/')
            .ToUpperInvariant();

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRoot));
        // Keeps only the first 8 of the 32 hash bytes, giving 16 lowercase hex characters after
        // the prefix.
        var token = Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();

        return Prefix + token;
    }

    /// <summary>
    /// Shared runtime data root of the application.
    /// </summary>
    public static string ResolveDefaultDataRoot() => AppPaths.CreateDefault().RootDirectory;
}
