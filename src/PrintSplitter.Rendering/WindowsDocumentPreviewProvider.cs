/*
 * Produces a small PNG preview of one page, with the page's size. Non-PDF paths are decoded with
 * the WPF bitmap decoder on the thread pool, scaled down to fit the maximum edge and re-encoded.
 * PDF pages are rendered through a read lease with the edge as both limits and then passed through
 * PngPixelLimiter with the same limits. In both paths the reported page size comes from the
 * source, not from the preview bitmap. Cancellation is checked between each costly step.
 */
using System.Windows;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace PrintSplitter.Rendering;

/// <summary>Returns a bounded image preview and never rasterizes at the final print resolution.</summary>
public sealed class WindowsDocumentPreviewProvider : IDocumentPreviewProvider
{
    public async Task<DocumentPreviewPage> ReadPageAsync(string fixedDocumentPath, int pageNumber, int maximumPixelEdge, CancellationToken cancellationToken = default)
    {
        // The page number is one-based, and the edge must lie between 64 and 2048 inclusive.
        if (pageNumber < 1 || maximumPixelEdge is < 64 or > 2048) throw new ArgumentOutOfRangeException(nameof(pageNumber));
        cancellationToken.ThrowIfCancellationRequested();
        // Only the extension decides the route, so any non-.pdf path is handed to the bitmap
        // decoder.
        if (!Path.GetExtension(fixedDocumentPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return await Task.Run(() => ReadImage(fixedDocumentPath, pageNumber, maximumPixelEdge, cancellationToken), cancellationToken).ConfigureAwait(false);
        using var lease = await PdfDocumentReadLease.OpenAsync(fixedDocumentPath, cancellationToken, true);
        cancellationToken.ThrowIfCancellationRequested();
        // The upper bound can be checked only after opening, because the page count is known only
        // from the lease.
        if (pageNumber > lease.PageCount) throw new ArgumentOutOfRangeException(nameof(pageNumber));
        var size = lease.GetPageSize(pageNumber);
        // NaN, infinite, zero and negative sizes are all rejected before any rendering is
        // attempted.
        if (!double.IsFinite(size.Width) || !double.IsFinite(size.Height) || size.Width <= 0 || size.Height <= 0)
            throw new InvalidDataException(SR.Get("Render.Pdf.InvalidPageSize"));
        var raster = await lease.RenderPageAsync(pageNumber, maximumPixelEdge, maximumPixelEdge, 16777216, cancellationToken).ConfigureAwait(false);
        var bytes = raster.Png;
        cancellationToken.ThrowIfCancellationRequested();
        bytes = PngPixelLimiter.Fit(bytes, maximumPixelEdge, maximumPixelEdge);
        cancellationToken.ThrowIfCancellationRequested();
        return new DocumentPreviewPage(pageNumber, bytes, size.Width, size.Height);
    }
    private static DocumentPreviewPage ReadImage(string path, int page, int edge, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ct.ThrowIfCancellationRequested();
        // With Default caching, frames may read from the stream lazily, so the stream stays open
        // until the method ends, after encoding.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        ct.ThrowIfCancellationRequested();
        if (page > decoder.Frames.Count) throw new ArgumentOutOfRangeException(nameof(page));
        var frame = decoder.Frames[page - 1];
        // The product is computed in long, so very large dimensions cannot overflow int before the
        // comparison with the pixel-count limit.
        if ((long)frame.PixelWidth * frame.PixelHeight > 100_000_000) throw new InvalidDataException(SR.Get("Render.Preview.ImagePixelLimit"));
        // The scale is capped at 1, so small images are never enlarged. For example, a 2048×1024
        // frame with edge 512 gives scale 0.25 and a 512×256 preview.
        var scale = Math.Min(1, (double)edge / Math.Max(frame.PixelWidth, frame.PixelHeight));
        BitmapSource scaled = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using var output = new MemoryStream();
        encoder.Save(output);
        ct.ThrowIfCancellationRequested();
        // The size is in 1/96-inch units, and DPI is treated as 96 when not positive. For example,
        // 300 pixels at 150 DPI gives 300 × 96 / 150 = 192.
        return new DocumentPreviewPage(page, output.ToArray(), frame.PixelWidth * 96 / (frame.DpiX > 0 ? frame.DpiX : 96), frame.PixelHeight * 96 / (frame.DpiY > 0 ? frame.DpiY : 96));
    }
}

/// <summary>Non-user measurement emitted by render and bounded validation stages.</summary>
public sealed record RenderStageTiming(string Stage, int Page, double Milliseconds, int SourceWidth = 0, int SourceHeight = 0, int LimitWidth = 0, int LimitHeight = 0);
