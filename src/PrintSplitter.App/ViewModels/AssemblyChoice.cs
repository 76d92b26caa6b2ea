/*
 * Wraps one AssemblyManifestRow for selection in the UI, with IsSelected taken from the row at
 * first. Changing IsSelected also raises PickupStatus, so an excluded row shows a separate-job
 * label instead of the row status.
 */
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

public sealed class AssemblyChoice : ObservableObject
{
    private bool _selected;
    private string _outputGuidance;
    public AssemblyChoice(AssemblyManifestRow row, string? pickupPrinter)
    {
        _selected = row.IsSelected;
        Row = row;
        PickupPrinter = pickupPrinter;
        _outputGuidance = SR.Get("Vm.Assembly.OutputUnverified");
    }
    public AssemblyManifestRow Row { get; }
    public string? PickupPrinter { get; }
    /// <summary>
    /// Uses a pending-check label when no pickup printer was given.
    /// </summary>
    public string PickupLocation => PickupPrinter ?? SR.Get("Vm.Assembly.DevicePendingCheck");
    public bool IsSelected { get => _selected; set { if (SetProperty(ref _selected, value)) { OnPropertyChanged(nameof(PickupStatus)); } } }
    public string PickupStatus => IsSelected ? Row.Status : SR.Get("Vm.Assembly.ExcludedSeparate");
    public string OutputGuidance { get => _outputGuidance; set => SetProperty(ref _outputGuidance, value); }
}
