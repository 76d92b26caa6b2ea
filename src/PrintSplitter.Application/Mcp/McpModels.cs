using PrintSplitter.Domain;

namespace PrintSplitter.Application.Mcp;

/// <summary>
/// Normalized printer payload exposed to agents over MCP.
/// </summary>
/// <param name="PrinterId">Stable printer identifier derived from the queue name.</param>
/// <param name="DisplayName">Human-readable printer name.</param>
/// <param name="IsOnline">Reports whether the printer is currently online.</param>
/// <param name="IsVirtual">Reports whether the printer is a known virtual or fax driver.</param>
/// <param name="DriverName">Driver name exposed by the local queue.</param>
/// <param name="PortName">Transport port name exposed by the local queue.</param>
/// <param name="CapabilityHash">Stable hash of the normalized capability payload.</param>
/// <param name="SupportedPapers">Supported paper sizes reported by the driver.</param>
/// <param name="SupportedDuplexModes">Supported duplex modes reported by the driver.</param>
/// <param name="SupportedColorModes">Supported color modes reported by the driver.</param>
/// <param name="SupportedFinishingModes">Supported finishing modes reported by the app.</param>
/// <param name="AdvisorSummary">Optional short summary produced by the ordering advisor.</param>
public sealed record McpPrinterInfo(
    string PrinterId,
    string DisplayName,
    bool IsOnline,
    bool IsVirtual,
    string DriverName,
    string PortName,
    string CapabilityHash,
    IReadOnlyList<string> SupportedPapers,
    IReadOnlyList<DuplexMode> SupportedDuplexModes,
    IReadOnlyList<PrintColorMode> SupportedColorModes,
    IReadOnlyList<FinishingMode> SupportedFinishingModes,
    string? AdvisorSummary = null);

/// <summary>
/// Result payload returned by the <c>analyze_document</c> MCP tool.
/// </summary>
/// <param name="Path">Absolute path to the analyzed source file.</param>
/// <param name="FileName">Document file name without the directory path.</param>
/// <param name="Format">Detected document format.</param>
/// <param name="PageCount">Detected page count.</param>
/// <param name="IsProtected">Reports whether the document is encrypted or password protected.</param>
/// <param name="FileSizeBytes">File size in bytes.</param>
public sealed record McpDocumentAnalysisResult(
    string Path,
    string FileName,
    DocumentFormat Format,
    int PageCount,
    bool IsProtected,
    long FileSizeBytes);

/// <summary>
/// Normalized source spec accepted by the <c>submit_print_job</c> MCP tool.
/// </summary>
/// <param name="Path">Absolute path to the document to print.</param>
/// <param name="Copies">Number of copies to print.</param>
/// <param name="PaperSize">Requested paper size name.</param>
/// <param name="Orientation">Requested orientation.</param>
/// <param name="Duplex">Requested duplex mode.</param>
/// <param name="ColorMode">Requested color mode.</param>
/// <param name="Finishing">Requested finishing mode.</param>
/// <param name="Collate">Enables collated copies.</param>
/// <param name="ForceWholeDocument">Disables selective page splitting/routing for this source.</param>
/// <param name="PaperSource">Optional printer paper source or tray override.</param>
/// <param name="MediaType">Optional printer media type or material profile.</param>
public sealed record McpSourceSpec(
    string Path,
    int Copies = 1,
    string PaperSize = "A4",
    PageOrientation Orientation = PageOrientation.Portrait,
    DuplexMode Duplex = DuplexMode.OneSided,
    PrintColorMode ColorMode = PrintColorMode.Color,
    FinishingMode Finishing = FinishingMode.None,
    bool Collate = true,
    bool ForceWholeDocument = false,
    string? PaperSource = null,
    string? MediaType = null);
