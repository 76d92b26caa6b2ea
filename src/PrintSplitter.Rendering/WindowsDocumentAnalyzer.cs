/*
 * Determines a file's format and page count without decoding pixels. The path is made absolute and
 * must exist, and the extension alone picks the format. PDFs go through a read lease for their
 * page count. Password or access failures become a result with zero pages and the flag set to
 * true, component load failures become InvalidOperationException, and any other non-cancellation
 * failure becomes InvalidDataException. Image formats are opened with the WPF bitmap decoder on
 * the thread pool, and their frame count is used as the page count.
 */
using System.Windows;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using System.IO;
using System.Windows.Media.Imaging;
namespace PrintSplitter.Rendering;

/// <summary>Reads only structural metadata without pixel decoding and maps low-level failures to expected outcomes.</summary>
public sealed class WindowsDocumentAnalyzer : IDocumentAnalyzer
{
    public async Task<DocumentAnalysis> AnalyzeAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = Path.GetFullPath(path);
        // A missing file is reported before the extension is checked.
        if (!File.Exists(fullPath)) throw new FileNotFoundException(SR.Get("Render.Analyzer.FileNotFound"), fullPath);
        // An unsupported extension throws here, outside the try, so its exception is never
        // remapped to an unreadable-PDF error.
        var format = ParseFormat(Path.GetExtension(fullPath));
        if (format == DocumentFormat.Pdf)
        {
            try
            {
                using var lease = await PdfDocumentReadLease.OpenAsync(fullPath, cancellationToken, false);
                cancellationToken.ThrowIfCancellationRequested();
                return new DocumentAnalysis(format, lease.PageCount, false);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or PDFtoImage.Exceptions.PdfPasswordProtectedException)
            {
                return new DocumentAnalysis(format, 0, true);
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                throw new InvalidOperationException(SR.Get("Render.Analyzer.PdfComponentLoadFailed"), ex);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new InvalidDataException(SR.Get("Render.Analyzer.PdfUnreadable"), ex);
            }
        }
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // OnLoad makes the decoder read all frame data before the stream is disposed when the
            // lambda returns.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            return new DocumentAnalysis(format, decoder.Frames.Count, false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The comparison ignores case through ToLowerInvariant, so ".JPEG" maps to Jpeg, and an empty
    /// extension falls to the throwing branch.
    /// </summary>
    internal static DocumentFormat ParseFormat(string extension) => extension.ToLowerInvariant() switch
    {
        ".pdf" => DocumentFormat.Pdf, ".png" => DocumentFormat.Png, ".jpg" or ".jpeg" => DocumentFormat.Jpeg,
        ".bmp" => DocumentFormat.Bmp, ".tif" or ".tiff" => DocumentFormat.Tiff,
        _ => throw new DomainValidationException(SR.Format("Infra.SourceArchive.UnsupportedType", extension))
    };
}
