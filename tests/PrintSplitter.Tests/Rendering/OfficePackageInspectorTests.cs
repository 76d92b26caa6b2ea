using System.IO.Compression;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Rendering;

namespace PrintSplitter.Tests.Rendering;

internal static class OfficePackages
{
    private const string ContentTypes = "<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='xml' ContentType='application/xml'/></Types>";

    /// <summary>Writes a package of the given "entry|text" parts, with [Content_Types].xml first.</summary>
    public static string Write(string path, params string[] parts)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in new[] { ("[Content_Types].xml", ContentTypes) }.Concat(parts.Select(p => (p[..p.IndexOf('|')], p[(p.IndexOf('|') + 1)..]))))
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return path;
    }
}

public sealed class OfficePackageInspectorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("opc-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Package(string name, params string[] parts) => OfficePackages.Write(Path.Combine(_root, name), parts);

    [Fact]
    public void Reads_the_kind_from_the_extension_and_lists_workbook_sheets_in_order_with_hidden_flags()
    {
        var workbook = Package("book.XLSX", "xl/workbook.xml|<workbook xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheets>"
            + "<sheet name='Summary' sheetId='7'/><sheet name='Secret' sheetId='3' state='veryHidden'/><sheet name='Data' sheetId='9' state='hidden'/></sheets></workbook>",
            "xl/worksheets/sheet1.xml|<worksheet><sheetData><row><c><f>1+1</f><v>2</v></c></row></sheetData></worksheet>");
        var inspection = OfficePackageInspector.Inspect(workbook);
        Assert.Equal(OfficeDocumentKind.Xlsx, inspection.Kind);
        Assert.Equal([new OfficeWorksheet("Summary", 1, false), new OfficeWorksheet("Secret", 2, true), new OfficeWorksheet("Data", 3, true)], inspection.Worksheets);

        var slides = OfficePackageInspector.Inspect(Package("deck.pptx", "ppt/presentation.xml|<presentation/>",
            "ppt/slides/_rels/slide1.xml.rels|<Relationships><Relationship Id='r1' TargetMode='External' Type='http://x/relationships/hyperlink' Target='https://example.invalid'/></Relationships>"));
        Assert.Equal(OfficeDocumentKind.Pptx, slides.Kind);
        Assert.Empty(slides.Worksheets);
    }

    [Theory]
    [InlineData("a.doc", "Render.Office.SupportedFormats", "word/document.xml|<document/>")]
    [InlineData("a.docx", "Render.Office.ActiveContent", "word/document.xml|<document/>", "word/vbaProject.bin|x")]
    [InlineData("a.docx", "Render.Office.PackageDuplicateOrTraversal", "word/document.xml|<document/>", "word/../evil.xml|<x/>")]
    [InlineData("a.docx", "Render.Office.ExternalLink", "word/document.xml|<document/>",
        "word/_rels/document.xml.rels|<Relationships><Relationship Id='r1' TargetMode='External' Type='http://x/relationships/oleObject' Target='file:///c:/x'/></Relationships>")]
    [InlineData("a.docx", "Render.Office.ActiveField", "word/document.xml|<document><r><instrText> includepicture \"http://x\"</instrText></r></document>")]
    [InlineData("a.docx", "Render.Office.ExternalFieldInstr", "word/document.xml|<document><r><fldChar fldCharType='begin'/></r><r><instrText>LI</instrText></r>"
        + "<r><instrText>NK Excel.Sheet.12 \"C:\\data\\q4.xlsx\" Sheet1!R1C1:R4C3</instrText></r><r><fldChar fldCharType='end'/></r></document>")]
    [InlineData("a.xlsx", "Render.Office.FormulaCacheMissing", "xl/workbook.xml|<workbook><sheets><sheet name='S'/></sheets></workbook>", "xl/worksheets/sheet1.xml|<worksheet><c><f>A1</f></c></worksheet>")]
    [InlineData("a.pptx", "Render.Office.PackageFormatMismatch", "word/document.xml|<document/>")]
    [InlineData("a.xlsx", "Render.Office.NoWorksheets", "xl/workbook.xml|<workbook><sheets/></workbook>")]
    public void Refuses_packages_that_break_a_rule(string name, string reason, params string[] parts)
    {
        var error = Assert.Throws<InvalidDataException>(() => OfficePackageInspector.Inspect(Package(name, parts)));
        Assert.Equal(SR.Get(reason), error.Message);
    }
}
