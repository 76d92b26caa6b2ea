/*
 * Shrinks a PNG to fit a maximum pixel width and height while keeping its aspect ratio, and
 * reports the source size through out parameters. A cheap header read decides the outcome: the
 * image passes unchanged, is refused as too large, or is decoded at a reduced size and re-encoded
 * as PNG.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace PrintSplitter.Rendering;

internal static class PngPixelLimiter
{
    public static byte[] Fit(byte[] png, int maximumWidth, int maximumHeight) =>
        Fit(png, maximumWidth, maximumHeight, out _, out _);

    public static byte[] Fit(byte[] png, int maximumWidth, int maximumHeight, out int sourceWidth, out int sourceHeight)
    {
        using var source = new MemoryStream(png, false);
        var originalFrame = BitmapDecoder.Create(source, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None)
            .Frames.Single();
        sourceWidth = originalFrame.PixelWidth;
        sourceHeight = originalFrame.PixelHeight;
        // Within the limits the caller's own array is returned, not a copy.
        if (originalFrame.PixelWidth <= maximumWidth && originalFrame.PixelHeight <= maximumHeight) return png;
        const long MaximumDecodedPixels = 100_000_000;
        if ((long)originalFrame.PixelWidth * originalFrame.PixelHeight > MaximumDecodedPixels)
            throw new InvalidDataException(PrintSplitter.Domain.Localization.SR.Get("Render.Pdf.PixelLimitExceeded"));
        // The first stream was read by the header decoder, so a fresh stream is opened. OnLoad
        // below lets it be disposed once EndInit returns.
        using var bounded = new MemoryStream(png, false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only one decode dimension is set, so the other follows the aspect ratio. For 4000×3000
        // into 1000×1000, 4.0 is compared with 3.0, so the width is set to 1000 and the result is
        // about 1000×750.
        if ((double)originalFrame.PixelWidth / maximumWidth >= (double)originalFrame.PixelHeight / maximumHeight) image.DecodePixelWidth = maximumWidth;
        else image.DecodePixelHeight = maximumHeight;
        image.StreamSource = bounded;
        image.EndInit();
        image.Freeze();
        if (image.PixelWidth > maximumWidth || image.PixelHeight > maximumHeight)
            throw new InvalidDataException(PrintSplitter.Domain.Localization.SR.Get("Render.Png.BitmapLimitNotApplied"));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var result = new MemoryStream();
        encoder.Save(result);
        return result.ToArray();
    }
}
