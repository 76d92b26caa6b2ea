/*
 * Immutable result records report template settings (exported files and run outcomes are in
 * McpFacadeResults.cs).
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// PaperSource and MediaType default to null, so callers may omit them.
/// </summary>
public sealed record McpTemplateInfo(
    Guid Id,
    string Name,
    int Copies,
    string PaperSize,
    PageOrientation Orientation,
    DuplexMode Duplex,
    PrintColorMode ColorMode,
    FinishingMode Finishing,
    bool Collate,
    string? PaperSource = null,
    string? MediaType = null);
