/*
 * Small value types the view models bind to: the operator mode choice, the status-line severity
 * and one entry of the preview document list.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.App.ViewModels;

/// <summary>Simulation prints to the simulated pool only; WindowsPrinters submits to real queues.</summary>
public enum OperatorMode { Simulation, WindowsPrinters }

/// <summary>Severity the status line shows, inferred from the status message.</summary>
public enum StatusSeverity { Info, Success, Warning, Error }

/// <summary>A previewed source: its display name, the path pages are read from, its page count and,
/// for converted Office files, where each page came from.</summary>
public sealed record PreviewDocumentChoice(string Name, string Path, int PageCount, SourceOriginEvidence? Origin)
{
    public override string ToString() => Name;
}
