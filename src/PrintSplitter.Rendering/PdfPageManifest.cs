/*
 * Turns a PDF into a list of page descriptors, one per page in order, by opening a read lease with
 * page geometry and copying each page's size.
 */
using System.IO;
using System.Windows;
using Windows.Data.Pdf;
using Windows.Storage;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

public static class PdfPageManifest
{
    public static async Task<IReadOnlyList<PageDescriptor>> ReadAsync(
        string path,
        string? worksheet,
        CancellationToken ct = default)
    {
        using var document = await PdfDocumentReadLease.OpenAsync(
            path, ct, includePageGeometry: true).ConfigureAwait(false);
        if (document.PageCount is 0 or > 100000)
            throw new InvalidDataException(
                SR.Get("Render.Pdf.PageCountOutOfRange"));
        var descriptors = new List<PageDescriptor>(document.PageCount);
        for (int i = 0; i < document.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            // GetPageSize is 1-based, hence i + 1. Its sizes arrive already multiplied by 96/72 in
            // OpenAsync, and they are stored unchanged below.
            Size size = document.GetPageSize(i + 1);
            double widthDip = size.Width;
            double heightDip = size.Height;
            if (!double.IsFinite(widthDip) || !double.IsFinite(heightDip) ||
                widthDip <= 0 || heightDip <= 0)
                throw new InvalidDataException(
                    SR.Get("Render.Pdf.GenericInvalidPageSize"));
            // WorksheetPage is null when there is no worksheet; otherwise it is the same
            // 1-based page number.
            descriptors.Add(new PageDescriptor(
                OutputPage: i + 1,
                Worksheet : worksheet!,
                WorksheetPage : worksheet == null ? (int?)null : i + 1,
                WidthDip: widthDip,
                HeightDip: heightDip));
        }
        return descriptors;
    }
}
