/*
 * Renders one child job into a fixed-page XPS file: its separator sheet first (a separator page,
 * with a blank back for two-sided output), then the source pages from PageStart to PageEnd, then
 * the unit's blank pages. Every page has the paper size of the job's settings; PDF pages are
 * rasterized through PdfDocumentReadLease and image frames through the WPF decoder, each fitted to
 * the page at the requested DPI, and StreamingXpsWriter writes them one at a time.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

public sealed class XpsDocumentRenderer : IDocumentRenderer
{
    /// <summary>The paper size in 1/96-inch units, turned for landscape; A4 portrait is 793.7 by 1122.5.</summary>
    public static Size GetPageSize(PrintSettings settings)
    {
        var (widthMm, heightMm) = settings.PaperSize.Trim().ToUpperInvariant() switch
        {
            "A3" => (297d, 420d), "A4" => (210d, 297d), "A5" => (148d, 210d),
            "LETTER" => (215.9, 279.4), "LEGAL" => (215.9, 355.6),
            _ => throw new DomainValidationException(SR.Format("WinPrint.Ticket.UnsupportedPaperSize", settings.PaperSize))
        };
        double width = widthMm * 96 / 25.4, height = heightMm * 96 / 25.4;
        return settings.Orientation == PageOrientation.Landscape ? new Size(height, width) : new Size(width, height);
    }

    public async Task<RenderedDocument> RenderAsync(RenderRequest request, CancellationToken cancellationToken = default)
    {
        var job = request.ChildJob;
        var source = request.Source;
        if (request.Dpi is < 96 or > 600) throw new ArgumentOutOfRangeException(nameof(request));
        if (job.SourceId != source.Id || job.PageStart < 1 || job.PageEnd > source.PageCount || job.PageEnd < job.PageStart)
            throw new ArgumentOutOfRangeException(nameof(request));
        var size = GetPageSize(job.Settings);
        int maximumWidth = checked((int)Math.Ceiling(size.Width * request.Dpi / 96));
        int maximumHeight = checked((int)Math.Ceiling(size.Height * request.Dpi / 96));
        var directory = Path.GetFullPath(request.OutputDirectory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{job.Id:N}-{Guid.NewGuid():N}.xps");
        var separator = job.SeparatorPageCount > 0
            ? await SeparatorPageRenderer.RenderAsync(job, size.Width, size.Height, request.Dpi, cancellationToken).ConfigureAwait(false)
            : null;
        using var pdf = source.Format == DocumentFormat.Pdf
            ? await PdfDocumentReadLease.OpenAsync(source.ArchivePath, cancellationToken, true).ConfigureAwait(false)
            : null;
        try
        {
            await StreamingXpsWriter.WriteAsync(path, job.OutputPageCount, size.Width, size.Height, async (index, ct) =>
            {
                if (index < job.SeparatorPageCount) return index == 0 ? separator : null;
                int page = job.PageStart + index - job.SeparatorPageCount;
                if (page > job.PageEnd) return null;
                if (pdf is null) return await Task.Run(() => ReadImage(source.ArchivePath, page, maximumWidth, maximumHeight), ct).ConfigureAwait(false);
                var raster = await pdf.RenderPageAsync(page, maximumWidth, maximumHeight, int.MaxValue, ct).ConfigureAwait(false);
                return new RasterPage(raster.Png, raster.Width, raster.Height);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The name is this call's own, so a partial package can be removed.
            File.Delete(path);
            throw;
        }
        await using var output = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var sha = Convert.ToHexString(await SHA256.HashDataAsync(output, cancellationToken).ConfigureAwait(false));
        return new RenderedDocument(path, sha, job.OutputPageCount, output.Length);
    }

    /// <summary>Decodes one frame and scales it down, never up, to fit the pixel box.</summary>
    private static RasterPage ReadImage(string path, int page, int maximumWidth, int maximumHeight)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (page > decoder.Frames.Count) throw new ArgumentOutOfRangeException(nameof(page));
        var frame = decoder.Frames[page - 1];
        if ((long)frame.PixelWidth * frame.PixelHeight > 100_000_000) throw new InvalidDataException(SR.Get("Render.Preview.ImagePixelLimit"));
        var scale = Math.Min(1, Math.Min((double)maximumWidth / frame.PixelWidth, (double)maximumHeight / frame.PixelHeight));
        BitmapSource scaled = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using var png = new MemoryStream();
        encoder.Save(png);
        return new RasterPage(png.ToArray(), scaled.PixelWidth, scaled.PixelHeight);
    }
}
