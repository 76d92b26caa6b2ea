/*
 * Writes a multi-page XPS package one page at a time, so only the current page's PNG is held in
 * memory. The package skeleton is written first: content types, the root relationship and the
 * document sequence. Then, for each page, the caller's callback supplies a bitmap or null, and
 * that page's image, relationship part and page markup are written before the next page is
 * requested. The fixed document that lists all pages comes last. Parts are always added to the
 * archive in this fixed order, and nothing written earlier is reopened.
 */
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

/// <summary>Streams rendered page bitmaps into one spec-conforming XPS package without holding the complete output in memory.</summary>
public static class StreamingXpsWriter
{
    private const string Xps = "http://schemas.microsoft.com/xps/2005/06";
    private const string Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Every page gets the same width and height in XPS units, and the callback is invoked exactly
    /// once per zero-based index in ascending order. A null result produces a blank white page with
    /// no image or relationship part.
    /// </summary>
    public static async Task WriteAsync(string path, int pageCount, double width, double height,
        Func<int, CancellationToken, Task<RasterPage?>> readPage, CancellationToken cancellationToken = default,
        IProgress<int>? progress = null)
    {
        // All three values must be positive; a zero page count would produce a document with no
        // PageContent entries.
        if (pageCount < 1 || width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(pageCount));
        // CreateNew makes the call fail when the target already exists, so an existing file is
        // never overwritten.
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
        // The archive is declared after the file stream, so it is disposed first, and it writes
        // the zip central directory while the file is still open.
        using var zip = new ZipArchive(file, ZipArchiveMode.Create, true);
        // Content types are registered only by extension, so every part written later must end in
        // one of these five extensions.
        WriteXml(zip, "[Content_Types].xml", w =>
        {
            w.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
            foreach (var e in new[] { ("rels", "application/vnd.openxmlformats-package.relationships+xml"), ("fdseq", "application/vnd.ms-package.xps-fixeddocumentsequence+xml"), ("fdoc", "application/vnd.ms-package.xps-fixeddocument+xml"), ("fpage", "application/vnd.ms-package.xps-fixedpage+xml"), ("png", "image/png") })
            {
                w.WriteStartElement("Default", "http://schemas.openxmlformats.org/package/2006/content-types");
                w.WriteAttributeString("Extension", e.Item1);
                w.WriteAttributeString("ContentType", e.Item2);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
        WriteRelationship(zip, "_rels/.rels", "/FixedDocumentSequence.fdseq", "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation");
        // The sequence points at a fixed document part that is written only after the page loop,
        // because that part lists every page.
        WriteXml(zip, "FixedDocumentSequence.fdseq", w =>
        {
            w.WriteStartElement("FixedDocumentSequence", Xps);
            w.WriteStartElement("DocumentReference", Xps);
            w.WriteAttributeString("Source", "/Documents/1/FixedDocument.fdoc");
            w.WriteEndElement();
            w.WriteEndElement();
        });
        for (var index = 0; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The callback gets the zero-based index, while part names and progress use the
            // one-based id, so index 0 becomes "1.fpage" and "1.png".
            var page = await readPage(index, cancellationToken).ConfigureAwait(false);
            var id = index + 1;
            var imagePath = $"/Resources/Images/{id}.png";
            if (page is not null)
            {
                // A bitmap with a zero dimension or fewer than eight bytes, too short for a PNG
                // signature, is rejected before any of its parts are written.
                if (page.PixelWidth < 1 || page.PixelHeight < 1 || page.Png.Length < 8)
                    throw new InvalidDataException(SR.Get("Render.Xps.InvalidBitmap"));
                // The PNG bytes are stored without further zip compression and are copied
                // unchanged.
                // The entry is closed before the next one is created, as ZipArchive requires.
                await using (var target = zip.CreateEntry(imagePath.TrimStart('/'), CompressionLevel.NoCompression).Open())
                    await target.WriteAsync(page.Png, cancellationToken).ConfigureAwait(false);
                // Each page with an image gets its own relationship part that marks the PNG as a
                // required resource of that page.
                WriteRelationship(zip, $"Documents/1/Pages/_rels/{id}.fpage.rels", imagePath, "http://schemas.microsoft.com/xps/2005/06/required-resource");
            }
            WriteXml(zip, $"Documents/1/Pages/{id}.fpage", w =>
            {
                w.WriteStartElement("FixedPage", Xps);
                w.WriteAttributeString("Width", N(width));
                w.WriteAttributeString("Height", N(height));
                w.WriteAttributeString("xml", "lang", null, "zh-CN");
                // This opaque white rectangle covers the whole page, so any margin left by
                // aspect-fit scaling prints white.
                w.WriteStartElement("Path", Xps);
                w.WriteAttributeString("Fill", "#FFFFFFFF");
                w.WriteAttributeString("Data", $"M0,0 L{N(width)},0 {N(width)},{N(height)} 0,{N(height)} Z");
                w.WriteEndElement();
                if (page is not null)
                {
                    // The image is scaled uniformly to fit and then centered. For example, a
                    // 2000×1000 pixel bitmap on an 800×1000 page gives scale min(0.4, 1) = 0.4,
                    // content 800×400, x = 0 and y = 300.
                    var scale = Math.Min(width / page.PixelWidth, height / page.PixelHeight);
                    var contentWidth = page.PixelWidth * scale; var contentHeight = page.PixelHeight * scale;
                    var x = (width - contentWidth) / 2; var y = (height - contentHeight) / 2;
                    w.WriteStartElement("Path", Xps);
                    w.WriteAttributeString("Data", $"M{N(x)},{N(y)} L{N(x + contentWidth)},{N(y)} {N(x + contentWidth)},{N(y + contentHeight)} {N(x)},{N(y + contentHeight)} Z");
                    w.WriteStartElement("Path.Fill", Xps);
                    w.WriteStartElement("ImageBrush", Xps);
                    w.WriteAttributeString("ImageSource", imagePath);
                    // The Viewbox selects the whole bitmap in pixels, and the Viewport maps it
                    // onto the centered rectangle in page units, so the brush exactly fills the
                    // path above.
                    w.WriteAttributeString("Viewbox", $"0,0,{page.PixelWidth},{page.PixelHeight}");
                    w.WriteAttributeString("ViewboxUnits", "Absolute");
                    w.WriteAttributeString("Viewport", $"{N(x)},{N(y)},{N(contentWidth)},{N(contentHeight)}");
                    w.WriteAttributeString("ViewportUnits", "Absolute");
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            });
            // Progress is reported after each page's parts are complete, and the value is the
            // number of pages written so far.
            progress?.Report(id);
        }
        // Every page from 1 to pageCount is listed here with the shared size, including blank
        // pages, which matches the page parts created in the loop.
        WriteXml(zip, "Documents/1/FixedDocument.fdoc", w =>
        {
            w.WriteStartElement("FixedDocument", Xps);
            for (var index = 1; index <= pageCount; index++)
            {
                w.WriteStartElement("PageContent", Xps);
                w.WriteAttributeString("Source", $"/Documents/1/Pages/{index}.fpage");
                w.WriteAttributeString("Width", N(width));
                w.WriteAttributeString("Height", N(height));
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }

    /// <summary>
    /// Each relationship part always holds a single relationship, so the fixed Id "r1" cannot
    /// collide.
    /// </summary>
    private static void WriteRelationship(ZipArchive zip, string path, string target, string type) => WriteXml(zip, path, w =>
    {
        w.WriteStartElement("Relationships", Rel);
        w.WriteStartElement("Relationship", Rel);
        w.WriteAttributeString("Id", "r1");
        w.WriteAttributeString("Type", type);
        w.WriteAttributeString("Target", target);
        w.WriteEndElement();
        w.WriteEndElement();
    });
    /// <summary>
    /// Each call creates one archive entry. The XML writer is disposed before the entry stream, so
    /// buffered XML is flushed first, and CloseOutput is false because the entry stream has its own
    /// using. Output is UTF-8 without a byte-order mark.
    /// </summary>
    private static void WriteXml(ZipArchive zip, string path, Action<XmlWriter> write)
    {
        using var stream = zip.CreateEntry(path, CompressionLevel.Fastest).Open();
        using var xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false });
        write(xml);
    }
    /// <summary>
    /// The value is formatted with the invariant culture and at most four decimals, so 816 gives
    /// "816" and 12.345678 gives "12.3457", always with a period as separator.
    /// </summary>
    private static string N(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
