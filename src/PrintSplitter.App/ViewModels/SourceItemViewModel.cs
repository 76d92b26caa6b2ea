/*
 * Holds the editable print settings for one source file: copies, page grouping, sheet handling
 * and, for workbooks and presentations, worksheet and slide options. Every setter first asks the
 * edit gate, and on a real change calls the owner's callback. The owner reads the settings back
 * through BuildGrouping and BuildNormalizeOptions. Worksheet rows from SetWorksheets use the same
 * callback and gate.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

public sealed class SourceItemViewModel : ObservableObject
{
    /// <summary>
    /// Owner callback, run once after each accepted change.
    /// </summary>
    private readonly Action _changed;
    private readonly Func<bool> _canEdit;
    private int _copies = 1;
    /// <summary>
    /// Defaults to the first entry of GroupingOptions, WholeDocument, since the static list exists
    /// before any instance.
    /// </summary>
    private Choice<PrintGroupingMode> _groupingMode = GroupingOptions[0];
    private int _pagesPerSet = 3;
    private string _customRanges = string.Empty;
    private bool _allowIncompleteLastSet;
    private bool _freshSheetPerUnit = true;
    private bool _forceWholeDocument;
    public ObservableCollection<WorksheetChoice> Worksheets { get; } = new();
    private bool _allVisibleWorksheets = true;
    private bool _includeHiddenWorksheets;
    private bool _separateWorksheets;
    private bool _includeHiddenSlides;
    private bool _fitOfficeToSelectedPaper;

    /// <summary>
    /// The gate is checked first, so a locked row neither stores the value nor raises
    /// notifications. Callers run _changed only when SetProperty returns true, so assigning an
    /// equal value triggers nothing.
    /// </summary>
    private bool SetDraftProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => _canEdit() && SetProperty(ref field, value, name);

    public IReadOnlyList<Choice<PrintGroupingMode>> AvailableGroupingModes => GroupingOptions;

    public SourceItemViewModel(string path, Action changed, Func<bool>? canEdit = null)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
        _changed = changed;
        _canEdit = canEdit ?? (static () => true);
    }

    public string Path { get; }
    public string FileName { get; }
    public int Copies { get => _copies; set { if (SetDraftProperty(ref _copies, value)) _changed(); } }

    public bool ForceWholeDocument
    {
        get => _forceWholeDocument;
        set { if (SetDraftProperty(ref _forceWholeDocument, value)) _changed(); }
    }

    public Choice<PrintGroupingMode> GroupingMode
    {
        get => _groupingMode;
        // ShowFixedGrouping, ShowCustomGrouping and GroupingHelp are computed from the mode, so
        // their notifications are raised here by hand.
        set { if (SetDraftProperty(ref _groupingMode, value)) { _changed(); OnPropertyChanged(nameof(ShowFixedGrouping)); OnPropertyChanged(nameof(ShowCustomGrouping)); OnPropertyChanged(nameof(GroupingHelp)); } }
    }

    public bool ShowFixedGrouping => GroupingMode.Value == PrintGroupingMode.FixedPageSets;
    public bool ShowCustomGrouping => GroupingMode.Value == PrintGroupingMode.CustomPageSets;

    /// <summary>
    /// The default arm covers CustomPageSets and any mode not listed above.
    /// </summary>
    public string GroupingHelp => GroupingMode.Value switch
    {
        PrintGroupingMode.WholeDocument => SR.Get("Vm.Rows.GroupingHelpWhole"),
        PrintGroupingMode.IndependentPages => SR.Get("Vm.Rows.GroupingHelpIndependent"),
        PrintGroupingMode.FixedPageSets => SR.Get("Vm.Rows.GroupingHelpFixed"),
        _ => SR.Get("Vm.Rows.GroupingHelpCustom")
    };

    public int PagesPerSet { get => _pagesPerSet; set { if (SetDraftProperty(ref _pagesPerSet, value)) _changed(); } }
    public string CustomRanges { get => _customRanges; set { if (SetDraftProperty(ref _customRanges, value)) _changed(); } }
    public bool AllowIncompleteLastSet { get => _allowIncompleteLastSet; set { if (SetDraftProperty(ref _allowIncompleteLastSet, value)) _changed(); } }
    public bool FreshSheetPerUnit { get => _freshSheetPerUnit; set { if (SetDraftProperty(ref _freshSheetPerUnit, value)) _changed(); } }

    /// <summary>
    /// PagesPerSet and CustomRanges are passed even when the chosen mode does not use them.
    /// </summary>
    public PrintGrouping BuildGrouping() => new(GroupingMode.Value, PagesPerSet, CustomRanges, AllowIncompleteLastSet, FreshSheetPerUnit);

    /// <summary>
    /// Lowercasing first means "Report.DOCX" also counts as an Office file.
    /// </summary>
    public bool IsOffice => System.IO.Path.GetExtension(Path).ToLowerInvariant() is ".docx" or ".xlsx" or ".pptx";
    public bool IsWorkbook => System.IO.Path.GetExtension(Path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
    public bool IsPresentation => System.IO.Path.GetExtension(Path).Equals(".pptx", StringComparison.OrdinalIgnoreCase);
    public bool AllVisibleWorksheets
    {
        get => _allVisibleWorksheets;
        // ExplicitWorksheetSelection negates this flag, so it is notified along with it.
        set { if (SetDraftProperty(ref _allVisibleWorksheets, value)) { _changed(); OnPropertyChanged(nameof(ExplicitWorksheetSelection)); } }
    }
    public bool ExplicitWorksheetSelection => !AllVisibleWorksheets;
    public bool IncludeHiddenWorksheets { get => _includeHiddenWorksheets; set { if (SetDraftProperty(ref _includeHiddenWorksheets, value)) _changed(); } }
    public bool SeparateWorksheets { get => _separateWorksheets; set { if (SetDraftProperty(ref _separateWorksheets, value)) _changed(); } }
    public bool IncludeHiddenSlides { get => _includeHiddenSlides; set { if (SetDraftProperty(ref _includeHiddenSlides, value)) _changed(); } }
    public bool FitOfficeToSelectedPaper { get => _fitOfficeToSelectedPaper; set { if (SetDraftProperty(ref _fitOfficeToSelectedPaper, value)) _changed(); } }
    public void SetWorksheets(IEnumerable<(string Name, int Index, bool Hidden)> sheets)
    {
        // While locked, the existing list stays untouched and no callback runs.
        if (!_canEdit()) return;
        Worksheets.Clear();
        foreach (var (name, index, hidden) in sheets)
        {
            // Hidden sheets start unselected. Building a choice does not invoke the callback, so
            // the single call after the loop reports the whole reload.
            Worksheets.Add(new WorksheetChoice(name, index, hidden, selected: !hidden, _changed, _canEdit));
        }
        _changed();
    }

    /// <summary>
    /// With AllVisibleWorksheets set, the name list is null. Otherwise it holds the selected rows'
    /// names, and is an empty array if none are ticked. Page setup is always preserved.
    /// </summary>
    public NormalizeOptions BuildNormalizeOptions() => new(
        AllVisibleWorksheets ? null : Worksheets.Where(s => s.IsSelected).Select(s => s.Name).ToArray(),
        AllVisibleWorksheets,
        IncludeHiddenSlides,
        PreservePageSetup: true,
        IncludeHiddenWorksheets,
        SeparateWorksheets);

    /// <summary>
    /// Labels are resolved once, on first use of the type. Order matters because instances default
    /// to index 0.
    /// </summary>
    public static IReadOnlyList<Choice<PrintGroupingMode>> GroupingOptions { get; } = new[]
    {
        new Choice<PrintGroupingMode>(SR.Get("Vm.Rows.GroupingWhole"), PrintGroupingMode.WholeDocument),
        new Choice<PrintGroupingMode>(SR.Get("Vm.Rows.GroupingIndependent"), PrintGroupingMode.IndependentPages),
        new Choice<PrintGroupingMode>(SR.Get("Vm.Rows.GroupingFixed"), PrintGroupingMode.FixedPageSets),
        new Choice<PrintGroupingMode>(SR.Get("Vm.Rows.GroupingCustom"), PrintGroupingMode.CustomPageSets)
    };
}

public sealed class WorksheetChoice : ObservableObject
{
    private string _name;
    private int _index;
    private bool _hidden;
    private Action _changed;
    private Func<bool>? _canEdit;
    public WorksheetChoice(string name, int index, bool hidden, bool selected, Action changed, Func<bool>? canEdit = null) { _name = name; _index = index; _hidden = hidden; _changed = changed; _canEdit = canEdit; _selected = selected; }
    public string Name => _name;
    public int Index => _index;
    public bool Hidden => _hidden;
    public string Label => _hidden ? SR.Format("Vm.Rows.HiddenSuffix", _name) : _name;
    private bool _selected;
    /// <summary>
    /// A null gate means the row is always editable.
    /// </summary>
    public bool IsSelected { get => _selected; set { if ((_canEdit?.Invoke() ?? true) && SetProperty(ref _selected, value)) _changed(); } }
}
