using System.IO.Compression;
using System.Xml.Linq;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Rendering;

namespace PrintSplitter.Tests.Rendering;

public sealed class StreamingXpsWriterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("xps-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private sealed class Pages : IProgress<int>
    {
        public List<int> Reported { get; } = [];
        public void Report(int value) => Reported.Add(value);
    }

    [Fact]
    public async Task Writes_every_page_in_order_and_a_null_page_as_a_blank_page_without_image()
    {
        var path = Path.Combine(_root, "job.xps");
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var progress = new Pages();
        var asked = new List<int>();

        await StreamingXpsWriter.WriteAsync(path, 3, 816, 1056, (index, _) =>
        {
            asked.Add(index);
            return Task.FromResult(index == 1 ? null : new RasterPage(png, 200, 100));
        }, default, progress);

        Assert.Equal([0, 1, 2], asked);
        Assert.Equal([1, 2, 3], progress.Reported);
        using var zip = ZipFile.OpenRead(path);
        Assert.Equal(
            ["[Content_Types].xml", "_rels/.rels", "FixedDocumentSequence.fdseq",
             "Resources/Images/1.png", "Documents/1/Pages/_rels/1.fpage.rels", "Documents/1/Pages/1.fpage",
             "Documents/1/Pages/2.fpage",
             "Resources/Images/3.png", "Documents/1/Pages/_rels/3.fpage.rels", "Documents/1/Pages/3.fpage",
             "Documents/1/FixedDocument.fdoc"],
            zip.Entries.Select(e => e.FullName));
        using (var image = zip.GetEntry("Resources/Images/3.png")!.Open())
        using (var copy = new MemoryStream())
        {
            image.CopyTo(copy);
            Assert.Equal(png, copy.ToArray());
        }
        XDocument Read(string name) { using var s = zip.GetEntry(name)!.Open(); return XDocument.Load(s); }
        var contents = Read("Documents/1/FixedDocument.fdoc").Root!.Elements().ToArray();
        Assert.Equal(["/Documents/1/Pages/1.fpage", "/Documents/1/Pages/2.fpage", "/Documents/1/Pages/3.fpage"], contents.Select(c => (string)c.Attribute("Source")!));
        Assert.DoesNotContain(Read("Documents/1/Pages/2.fpage").Descendants(), e => e.Name.LocalName == "ImageBrush");
        // A 200x100 bitmap on an 816x1056 page is scaled to 816x408 and centred vertically.
        var brush = Read("Documents/1/Pages/1.fpage").Descendants().Single(e => e.Name.LocalName == "ImageBrush");
        Assert.Equal("0,324,816,408", (string)brush.Attribute("Viewport")!);
    }

    [Fact]
    public async Task Never_overwrites_an_existing_file_and_rejects_a_bitmap_too_short_for_png()
    {
        var existing = Path.Combine(_root, "existing.xps");
        await File.WriteAllTextAsync(existing, "keep");
        await Assert.ThrowsAsync<IOException>(() => StreamingXpsWriter.WriteAsync(existing, 1, 10, 10, (_, _) => Task.FromResult<RasterPage?>(null)));
        Assert.Equal("keep", await File.ReadAllTextAsync(existing));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => StreamingXpsWriter.WriteAsync(Path.Combine(_root, "bad.xps"), 1, 10, 10,
            (_, _) => Task.FromResult<RasterPage?>(new RasterPage([1, 2, 3], 1, 1))));
        Assert.Equal(SR.Get("Render.Xps.InvalidBitmap"), error.Message);
    }
}
