/*
 * Checks an office package before printing and reports its document kind plus, for workbooks, its
 * sheets. The extension picks the kind. The file and archive are then checked against size and
 * entry-count limits, and every entry is scanned once in archive order. During the scan, XML and
 * relationship parts are parsed through ReadXml and tested for external links, field codes and
 * uncached formulas. The required main part is checked only after the scan. Each failure throws
 * InvalidDataException with a localized message.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.Rendering;

public sealed record OfficePackageInspection(OfficeDocumentKind Kind, IReadOnlyList<OfficeWorksheet> Worksheets);
public static class OfficePackageInspector
{
    public static OfficePackageInspection Inspect(string path)
    {
        // The extension is matched case-insensitively and decides the kind before the file is
        // opened, so an unsupported extension fails without any I/O.
        var kind = Path.GetExtension(path).ToLowerInvariant() switch { ".docx" => OfficeDocumentKind.Docx, ".xlsx" => OfficeDocumentKind.Xlsx, ".pptx" => OfficeDocumentKind.Pptx, _ => throw new InvalidDataException(SR.Get("Render.Office.SupportedFormats")) };
        var fileInfo = new FileInfo(path); if (fileInfo.Length > OfficeStorageBudget.MaximumSourceBytes) throw new InvalidDataException(SR.Get("Render.Office.SourceOver1GB"));
        // The 1 GiB cap applies to the sum of uncompressed entry lengths, independent of the
        // file-size check above.
        using var zip = ZipFile.OpenRead(path); if (zip.Entries.Count > 10_000 || zip.Entries.Sum(e => e.Length) > 1_073_741_824) throw new InvalidDataException(SR.Get("Render.Office.PackageExpandLimit"));
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            // Names compare case-insensitively after backslashes become slashes, so
            // "Word\Document.xml" duplicates "word/document.xml". A leading slash or any ".."
            // segment is also rejected.
            if (!names.Add(name) || name.StartsWith('/') || name.Split('/').Contains("..")) throw new InvalidDataException(SR.Get("Render.Office.PackageDuplicateOrTraversal"));
            var lower = name.ToLowerInvariant();
            if (lower.Contains("vbaproject") || lower.Contains("activex/") || lower.Contains("embeddings/") || lower.Contains("macrosheets/") || lower.StartsWith("xl/externallinks/") || lower == "xl/connections.xml" || lower.StartsWith("xl/querytables/")) throw new InvalidDataException(SR.Get("Render.Office.ActiveContent"));
            // Only entries over 1 MiB are ratio-checked, using integer division: 2 MiB compressed
            // to 1 KiB gives 2048 and is rejected. Max(1, …) avoids dividing by zero.
            if (entry.Length > 1_048_576 && entry.Length / Math.Max(1, entry.CompressedLength) > 1000) throw new InvalidDataException(SR.Get("Render.Office.CompressionRatioAnomaly"));
            if (lower.EndsWith(".xml") || lower.EndsWith(".rels"))
            {
                var xml = ReadXml(entry);
                // An external relationship is allowed only when its Type ends with "/hyperlink".
                if (lower.EndsWith(".rels"))
                    foreach (var relationship in xml.Descendants().Where(e => e.Name.LocalName == "Relationship"))
                        if (string.Equals((string?)relationship.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase) && !((string?)relationship.Attribute("Type") ?? "").EndsWith("/hyperlink", StringComparison.Ordinal)) throw new InvalidDataException(SR.Get("Render.Office.ExternalLink"));
                foreach (var instruction in xml.Descendants().Where(e => e.Name.LocalName == "instrText"))
                {
                    // The trailing space in "LINK " means only an instruction starting with LINK
                    // followed by a space matches.
                    var trimmed = instruction.Value.TrimStart().ToUpperInvariant();
                    if (new[] { "DDE", "INCLUDETEXT", "INCLUDEPICTURE", "LINK " }.Any(trimmed.StartsWith)) throw new InvalidDataException(SR.Get("Render.Office.ActiveField"));
                }
                // Joins every instrText in the part, so a field code split across runs, such as
                // "INCLUDE" + "TEXT", is still found as a substring.
                var instructions = string.Concat(xml.Descendants().Where(e => e.Name.LocalName == "instrText").Select(e => e.Value)).ToUpperInvariant();
                // Joins the instrText runs of each field between its begin and end fldChar, so a
                // field name split across runs is tested at the start of its own field.
                var openFields = new Stack<StringBuilder>(); var fieldCodes = new List<string>();
                foreach (var e in xml.Descendants())
                {
                    if (e.Name.LocalName == "fldChar") { var type = (string?)e.Attributes().FirstOrDefault(a => a.Name.LocalName == "fldCharType"); if (type == "begin") openFields.Push(new StringBuilder()); else if (type == "end" && openFields.Count > 0) fieldCodes.Add(openFields.Pop().ToString()); }
                    else if (e.Name.LocalName == "instrText" && openFields.Count > 0) openFields.Peek().Append(e.Value);
                }
                fieldCodes.AddRange(openFields.Select(f => f.ToString()));
                if (fieldCodes.Any(f => new[] { "DDE", "INCLUDETEXT", "INCLUDEPICTURE", "LINK " }.Any(f.TrimStart().ToUpperInvariant().StartsWith))) throw new InvalidDataException(SR.Get("Render.Office.ExternalFieldInstr"));
                if (new[] { "DDEAUTO", "INCLUDETEXT", "INCLUDEPICTURE" }.Any(instructions.Contains) ||
                    xml.Descendants().Where(e => e.Name.LocalName == "fldSimple").Any(e => new[] { "DDE", "INCLUDETEXT", "INCLUDEPICTURE", "LINK " }.Any(code => (((string?)e.Attributes().FirstOrDefault(a => a.Name.LocalName == "instr")) ?? "").TrimStart().StartsWith(code, StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException(SR.Get("Render.Office.ExternalFieldInstr"));
                // Only parts under xl/worksheets/ are checked: any cell with an f child but no v
                // child fails.
                if (lower.StartsWith("xl/worksheets/") && xml.Descendants().Any(e => e.Name.LocalName == "c" && e.Elements().Any(c => c.Name.LocalName == "f") && !e.Elements().Any(c => c.Name.LocalName == "v"))) throw new InvalidDataException(SR.Get("Render.Office.FormulaCacheMissing"));
            }
        }
        var required = kind switch { OfficeDocumentKind.Docx => "word/document.xml", OfficeDocumentKind.Xlsx => "xl/workbook.xml", _ => "ppt/presentation.xml" };
        // Checked only after every entry has passed the scan; any kind that is not Word or Excel
        // requires ppt/presentation.xml.
        if (zip.GetEntry("[Content_Types].xml") is null || zip.GetEntry(required) is null) throw new InvalidDataException(SR.Get("Render.Office.PackageFormatMismatch"));
        var sheets = new List<OfficeWorksheet>();
        if (kind == OfficeDocumentKind.Xlsx)
        {
            var workbook = ReadXml(zip.GetEntry("xl/workbook.xml")!); int ordinal = 0;
            // Ordinals are one-based in document order, and a sheet with state hidden or
            // veryHidden is flagged as hidden.
            foreach (var sheet in workbook.Descendants().Where(e => e.Name.LocalName == "sheet"))
                sheets.Add(new((string?)sheet.Attribute("name") ?? throw new InvalidDataException(SR.Get("Render.Office.WorksheetMissingName")), ++ordinal, (string?)sheet.Attribute("state") is "hidden" or "veryHidden"));
            // For Word and PowerPoint the list stays empty.
            if (sheets.Count == 0) throw new InvalidDataException(SR.Get("Render.Office.NoWorksheets"));
        }
        return new OfficePackageInspection(kind, sheets);
    }
    /// <summary>
    /// Each part is capped at 16 MiB uncompressed, and parsing prohibits DTDs and uses no resolver.
    /// </summary>
    static XDocument ReadXml(ZipArchiveEntry entry) { if (entry.Length > 16_777_216) throw new InvalidDataException(SR.Get("Render.Office.XmlPartOver16MB")); using var stream = entry.Open(); using var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16_777_216 }); return XDocument.Load(reader); }
}
