/*
 * One worksheet of a workbook package: its name, its one-based position in xl/workbook.xml (the
 * index Office's Worksheets collection takes) and whether it is hidden.
 */
namespace PrintSplitter.Rendering;

public sealed record OfficeWorksheet(string Name, int SheetId, bool Hidden)
{
    public int Index => SheetId;
}
