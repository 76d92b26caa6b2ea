/*
 * Treats a printer as virtual when its name, driver name or port name contains a marker; the text
 * is uppercased first, and null parts count as empty.
 */
namespace PrintSplitter.WindowsPrinting;
using System.Linq;
public static class PrinterClassification
{
    private static readonly string[] VirtualMarkers =
    ["PDF", "XPS", "ONENOTE", "FAX", "RUSTDESK", "WPS", "FILE:"];

    public static bool IsVirtual(string? name, string? driverName, string? portName)
    {
        var text = $"{name}|{driverName}|{portName}".ToUpperInvariant();
        return VirtualMarkers.Any(text.Contains);
    }
}
