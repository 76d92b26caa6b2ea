/*
 * Wraps one printer's capability profile as a selectable row, deriving display text from the
 * profile. Selection and model choice go through the same edit gate and change callback as the
 * source rows.
 */
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

public sealed class PrinterItemViewModel : ObservableObject
{
    private Choice<string> _modelChoice;
    private readonly Action _changed;
    private readonly Func<bool> _canEdit;
    private bool _isSelected;
    public bool NeedsModelReview { get; internal set; }
    public Choice<string> ModelChoice
    {
        get => _modelChoice;
        // Ignored while the gate is closed; the callback fires only on a real change.
        set { if (_canEdit() && SetProperty(ref _modelChoice, value)) _changed(); }
    }
    public IReadOnlyList<Choice<string>> ModelChoices { get; internal set; } = Array.Empty<Choice<string>>();
    public string DetectedModel { get; internal set; } = "";

    public PrinterItemViewModel(PrinterCapabilityProfile profile, bool selected, Action changed, Func<bool>? canEdit = null)
    {
        Profile = profile;
        _isSelected = selected;
        _changed = changed;
        _canEdit = canEdit ?? (static () => true);
    }

    public PrinterCapabilityProfile Profile { get; }
    public string Id => Profile.PrinterId;
    public string Name => Profile.DisplayName;
    /// <summary>
    /// A blank or whitespace port name shows the unknown-port label.
    /// </summary>
    public string Connection => string.IsNullOrWhiteSpace(Profile.PortName) ? SR.Get("Vm.Rows.UnknownPort") : Profile.PortName;
    public string Driver => Profile.DriverName;
    public string Availability => Profile.IsOnline ? SR.Get("Vm.Rows.Online") : SR.Get("Vm.Rows.OfflineError");
    public bool CanSelect => !Profile.IsVirtual && Profile.IsOnline;
    public string Kind => Profile.IsVirtual ? SR.Get("Vm.Rows.VirtualQueue") : SR.Get("Vm.Rows.WindowsQueue");
    public bool IsSelected
    {
        get => _isSelected;
        // The request is combined with CanSelect, so asking to select an offline or virtual
        // printer stores false. Only this setter applies that rule; the constructor stores the
        // value it is given.
        set { if (!_canEdit()) return; bool effective = CanSelect && value; if (SetProperty(ref _isSelected, effective)) _changed(); }
    }
}
