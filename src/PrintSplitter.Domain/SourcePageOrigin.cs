/*
 * Maps one output page to its worksheet, optional worksheet page and size.
 */
namespace PrintSplitter.Domain;

public sealed record SourcePageOrigin(
    int OutputPage,
    string Worksheet,
    int? WorksheetPage,
    double WidthDip,
    double HeightDip);
