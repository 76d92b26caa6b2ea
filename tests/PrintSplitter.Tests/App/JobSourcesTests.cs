using PrintSplitter.App.Services;
using PrintSplitter.App.ViewModels;
using PrintSplitter.Rendering;
using PrintSplitter.Tests.Rendering;

namespace PrintSplitter.Tests.App;

/// <summary>A workbook's sheets are read into its source row, whose options the Office normalizer checks.</summary>
public sealed class JobSourcesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sources-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Inspected_worksheets_fill_the_source_row_and_only_ticked_visible_sheets_pass_the_conversion_scope()
    {
        var path = OfficePackages.Write(Path.Combine(_root, "Book.xlsx"),
            "xl/workbook.xml|<workbook><sheets><sheet name='Q1'/><sheet name='Q2'/><sheet name='Old' state='hidden'/></sheets></workbook>");
        Assert.True(SourceFileTypes.Supports(path) && SourceFileTypes.Supports("scan.TIF"));
        Assert.False(SourceFileTypes.Supports("notes.txt"));

        var changes = 0;
        var editable = true;
        var row = new SourceItemViewModel(path, () => changes++, () => editable);
        var inspection = OfficePackageInspector.Inspect(row.Path);
        row.SetWorksheets(inspection.Worksheets.Select(sheet => (sheet.Name, sheet.Index, sheet.Hidden)));
        Assert.Equal(1, changes);
        Assert.Equal([true, true, false], row.Worksheets.Select(sheet => sheet.IsSelected));
        OfficeDocumentNormalizer.ValidateScope(inspection, row.BuildNormalizeOptions());

        row.AllVisibleWorksheets = false;
        row.Worksheets[1].IsSelected = false;
        Assert.Equal(["Q1"], row.BuildNormalizeOptions().SelectedWorksheets!);
        OfficeDocumentNormalizer.ValidateScope(inspection, row.BuildNormalizeOptions());
        row.Worksheets[2].IsSelected = true;
        Assert.Throws<InvalidDataException>(() => OfficeDocumentNormalizer.ValidateScope(inspection, row.BuildNormalizeOptions()));
        row.Worksheets[0].IsSelected = row.Worksheets[2].IsSelected = false;
        Assert.Throws<InvalidDataException>(() => OfficeDocumentNormalizer.ValidateScope(inspection, row.BuildNormalizeOptions()));

        // A locked draft keeps the row as it is and reports no change.
        var before = changes;
        editable = false;
        row.Copies = 5;
        row.Worksheets[0].IsSelected = true;
        row.SetWorksheets([]);
        Assert.Equal((before, 1, 3, false), (changes, row.Copies, row.Worksheets.Count, row.Worksheets[0].IsSelected));
    }
}
