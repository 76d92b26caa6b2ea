/*
 * Immutable result records report template settings, exported files and run outcomes, each
 * identified by a Guid and typed with domain enums.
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
