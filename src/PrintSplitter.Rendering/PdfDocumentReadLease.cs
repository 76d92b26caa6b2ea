/*
 * Keeps one PDF file open for reading and renders single pages from it through PDFtoImage,
 * returning PNG bytes within pixel and byte caps. OpenAsync checks that the pdfium native library
 * loads and reads the page count. It can also read every page size, scaled from points to
 * 96-per-inch units. On success the lease owns the stream. RenderPageAsync and Dispose share a
 * one-slot semaphore, so renders run one at a time over the shared FileStream, and disposal waits
 * for any in-flight render before closing the file.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using PDFtoImage;
using SkiaSharp;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

internal sealed class PdfDocumentReadLease : IDisposable
{
    internal sealed record RenderedPage(
        byte[] Png, int Width, int Height,
        double NativeMilliseconds, double EncodeMilliseconds);

    private readonly FileStream _file;
    /// <summary>
    /// Empty when the lease is opened without page geometry; otherwise it holds one size per page,
    /// with index 0 for page 1.
    /// </summary>
    private readonly Size[] _sizes;
    private readonly int _pageCount;
    /// <summary>
    /// 0 while open and 1 once Dispose has run; it is set with Interlocked and read with Volatile.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Serializes renders and Dispose over _file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private PdfDocumentReadLease(
        FileStream file,
        int pageCount,
        Size[] sizes)
    { _file = file; _sizes = sizes; _pageCount = pageCount; }
    public int PageCount => _pageCount;
    public Size GetPageSize(int pageNumber)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (pageNumber is < 1 || pageNumber > PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageNumber));
        // Pages are 1-based. A lease opened with includePageGeometry false holds no sizes, so
        // every size query fails here, and so does RenderPageAsync.
        if (_sizes.Length != PageCount)
            throw new InvalidOperationException(
                SR.Get("Render.Pdf.LeasePageCountOnly"));
        return _sizes[pageNumber - 1];
    }

    public static async Task<PdfDocumentReadLease> OpenAsync(
        string path,
        CancellationToken cancellationToken,
        bool includePageGeometry = true)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Shared read access lets other readers open the file. The stream belongs to the lease
        // only on success; otherwise the catch disposes it.
        var file = new FileStream(
            Path.GetFullPath(path),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            FileOptions.RandomAccess | FileOptions.Asynchronous);
        try
        {
            var (pageCount, sizes) = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Loads pdfium as resolved for the PDFtoImage assembly and looks up two exports,
                // which throws if either is missing. The page count is read while the handle is
                // loaded, and the handle is freed afterwards.
                nint library = NativeLibrary.Load(
                    "pdfium", typeof(Conversion).Assembly, null);
                int count;
                try
                {
                    NativeLibrary.GetExport(library, "FPDF_InitLibrary");
                    NativeLibrary.GetExport(library, "FPDF_DestroyLibrary");
                    count = Conversion.GetPageCount(file, true, null);
                }
                finally
                {
                    NativeLibrary.Free(library);
                }
                // Accepted page counts run from 1 to 100000.
                if (count is < 1 or > 100000)
                    throw new InvalidDataException(
                        SR.Get("Render.Pdf.PageCountOutOfRange"));
                cancellationToken.ThrowIfCancellationRequested();
                if (!includePageGeometry)
                    return (count, Array.Empty<Size>());
                var pageSizes = Conversion.GetPageSizes(file, true, null);
                if (pageSizes.Count != count)
                    throw new InvalidDataException(
                        SR.Get("Render.Pdf.ManifestMismatch"));
                var result = new Size[count];
                for (int i = 0; i < count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Converts points to 96-per-inch units, so a 612 by 792 point page becomes 816
                    // by 1056.
                    double width = pageSizes[i].Width * (96d / 72d);
                    double height = pageSizes[i].Height * (96d / 72d);
                    // A single NaN, infinite, zero or negative size rejects the whole document.
                    if (!double.IsFinite(width) || !double.IsFinite(height) ||
                        width <= 0 || height <= 0)
                        throw new InvalidDataException(
                            SR.Get("Render.Pdf.InvalidPageSize"));
                    result[i] = new Size(width, height);
                }
                return (count, result);
            }, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return new PdfDocumentReadLease(
                file, pageCount, sizes);
        }
        catch
        {
            // Any failure, including cancellation after the worker finishes, closes the file
            // before the exception is rethrown.
            file.Dispose(); throw;
        }
    }

    public async Task<RenderedPage> RenderPageAsync(
        int pageNumber,
        int maximumWidth,
        int maximumHeight,
        int maximumPngBytes,
        CancellationToken cancellationToken,
        Action<string, double>? timing = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Size size = GetPageSize(pageNumber);
        if (maximumWidth < 1 || maximumHeight < 1 || maximumPngBytes < 1)
            throw new ArgumentOutOfRangeException(nameof(maximumWidth));
        // Picks the side whose cap binds first. For example, an 816 by 1056 page with caps of 400
        // by 400 gives ratios of 0.49 against 0.38, so height limits: height is 400 and width is
        // ceil(816/1056*400) = 310.
        bool widthLimited =
            maximumWidth / size.Width <= maximumHeight / size.Height;
        int width = widthLimited
            ? maximumWidth
            : (int)Math.Ceiling(size.Width / size.Height * maximumHeight);
        int height = widthLimited
            ? (int)Math.Ceiling(size.Height / size.Width * maximumWidth)
            : maximumHeight;
        // The product is taken in long so that large caps cannot overflow int. The computed size
        // serves only this 100 million pixel check.
        if (width * (long)height > 100L * 1000 * 1000)
            throw new InvalidDataException(
                SR.Get("Render.Pdf.PixelLimitExceeded"));
        // The wait can be cancelled, and the gate is released in finally only after it has been
        // acquired.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        // Checked after acquiring the gate, so a render that was waiting while Dispose ran throws
        // instead of reading a closed stream.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return await Task.Run(async () =>
        {
            // Only the limiting dimension from the check above is set; the other is left null.
            var options = new RenderOptions(
                96,
                widthLimited ? (int?)maximumWidth : null,
                widthLimited ? null : (int?)maximumHeight,
                true,
                true,
                true,
                PdfRotation.Rotate0,
                PdfAntiAliasing.All,
                null,
                null,
                true,
                false,
                false);
            // Requests just this page, converted to the library's 0-based index.
            await using var pages = Conversion.ToImagesAsync(
                    _file, new[] { pageNumber - 1 }, true, null,
                    options, cancellationToken)
                .GetAsyncEnumerator(cancellationToken);
            // Native time covers producing the first bitmap, not creating the enumerator.
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            if (!await pages.MoveNextAsync().ConfigureAwait(false))
                throw new InvalidDataException(
                    SR.Get("Render.Pdf.NoImageReturned"));
            using var bitmap = pages.Current;
            double nativeMilliseconds = System.Diagnostics.Stopwatch
                .GetElapsedTime(started).TotalMilliseconds;
            timing?.Invoke("NativeRaster", nativeMilliseconds);
            cancellationToken.ThrowIfCancellationRequested();
            // Verifies that the returned bitmap fits within the caps; an empty or oversized bitmap
            // counts as invalid data.
            if (bitmap.Width < 1 || bitmap.Height < 1 ||
                bitmap.Width > maximumWidth || bitmap.Height > maximumHeight)
                throw new InvalidDataException(
                    SR.Get("Render.Pdf.BitmapLimitNotApplied"));
            started = System.Diagnostics.Stopwatch.GetTimestamp();
            // A null encode result becomes an InvalidDataException.
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100)
                ?? throw new InvalidDataException(
                    SR.Get("Render.Pdf.PngEncodeFailed"));
            cancellationToken.ThrowIfCancellationRequested();
            // The byte cap is checked on the encoded data before it is copied into an array.
            if (png.Size > maximumPngBytes)
                throw new InvalidDataException(
                    SR.Get("Render.Pdf.PageCacheLimitExceeded"));
            var bytes = png.ToArray();
            double encodeMilliseconds = System.Diagnostics.Stopwatch
                .GetElapsedTime(started).TotalMilliseconds;
            timing?.Invoke("RasterRead", encodeMilliseconds);
            cancellationToken.ThrowIfCancellationRequested();
            // The reported size is the bitmap's actual size, which can differ from the width and
            // height computed above.
            return new RenderedPage(
                bytes, bitmap.Width, bitmap.Height,
                nativeMilliseconds, encodeMilliseconds);
        }, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        // Only the first call proceeds. Setting the flag first makes renders still waiting on the
        // gate fail once they acquire it.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Blocks until any in-flight render releases the gate, so the stream is never closed
        // beneath it.
        _gate.Wait();
        try
        {
            _file.Dispose();
        }
        finally { _gate.Release(); }
    }
}
