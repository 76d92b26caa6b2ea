/*
 * Builds Windows PDF render options that fit a page into a pixel box, scaling the pixel cap from
 * the display DPI back to 96-per-inch units, and reads the system DPI.
 */
using System.Runtime.InteropServices;
using Windows.Data.Pdf;

namespace PrintSplitter.Rendering;

public static class PdfRasterSizing
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    internal static uint CurrentDpi()
    {
        uint dpi = GetDpiForSystem();
        // A reported DPI below 96 or above 768 falls back to 96, which keeps it inside the range
        // that Create accepts.
        return dpi is < 96 or > 768 ? 96 : dpi;
    }

    public static PdfPageRenderOptions Create(
        double pageWidth, double pageHeight,
        uint pixelWidth, uint pixelHeight, uint displayDpi)
    {
        if (!double.IsFinite(pageWidth) || !double.IsFinite(pageHeight) ||
            pageWidth <= 0 || pageHeight <= 0 || pixelWidth == 0 ||
            pixelHeight == 0 || displayDpi is < 96 or > 768)
            throw new ArgumentOutOfRangeException(nameof(displayDpi));
        // Uses the same limiting-side test as the raster lease, and only that side's destination
        // size is set. For example, 1500 pixels wide at 144 DPI gives ceil(1500*96/144) = 1000.
        // The checked cast makes an oversized result throw OverflowException.
        bool widthLimited =
            pixelWidth / pageWidth <= pixelHeight / pageHeight;
        return widthLimited
            ? new()
            {
                DestinationWidth =
                    checked((uint)Math.Ceiling(
                        pixelWidth * 96d / displayDpi))
            }
            : new()
            {
                DestinationHeight =
                    checked((uint)Math.Ceiling(
                        pixelHeight * 96d / displayDpi))
            };
    }
}
