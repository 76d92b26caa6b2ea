/*
 * Shows a frozen bitmap as a read-only preview whose zoom stays within 25 to 400 percent. All
 * three commands go through the ZoomPercent setter. The setter clamps the value, raises change
 * notices for the factor and label, and refreshes whether the zoom commands are enabled.
 */
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App.ViewModels;

/// <summary>Read-only bitmap page preview with title, caption and zoom.</summary>
public sealed class ReadOnlyPagePreviewViewModel : ObservableObject
{
    private double _zoomPercent = 100;

    public ReadOnlyPagePreviewViewModel(string title, string caption, BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Only frozen bitmaps are accepted, so the image can't change after the preview is built.
        if (!image.IsFrozen)
        {
            throw new ArgumentException(SR.Get("Vm.Preview.FrozenImageRequired"), nameof(image));
        }

        Title = title;
        Caption = caption;
        Image = image;
        ZoomInCommand = new RelayCommand(() => ZoomPercent += 25, () => ZoomPercent < 400);
        ZoomOutCommand = new RelayCommand(() => ZoomPercent -= 25, () => ZoomPercent > 25);
        ActualSizeCommand = new RelayCommand(() => ZoomPercent = 100);
    }

    public string Title { get; }
    public string Caption { get; }
    public BitmapSource Image { get; }
    public int PixelWidth => Image.PixelWidth;
    public int PixelHeight => Image.PixelHeight;

    // Portrait/landscape indicator derived from the image dimensions.
    public string PaperOrientationBadge => PixelWidth <= PixelHeight
        ? SR.Get("Vm.Preview.OrientationPortrait")
        : SR.Get("Vm.Preview.OrientationLandscape");

    public double ZoomPercent
    {
        get => _zoomPercent;
        set
        {
            // NaN and infinities are ignored, which leaves the zoom unchanged.
            if (!double.IsFinite(value)) return;

            // Example: 390 plus 25 clamps to 400, which disables ZoomIn. When the clamped value
            // equals the current one, no notices are raised.
            if (!SetProperty(ref _zoomPercent, Math.Clamp(value, 25, 400))) return;
            OnPropertyChanged(nameof(ZoomFactor));
            OnPropertyChanged(nameof(ZoomLabel));
            ((RelayCommand)ZoomInCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ZoomOutCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Example: 150 percent gives a factor of 1.5 and the label "150%".
    /// </summary>
    public double ZoomFactor => ZoomPercent / 100.0;
    public string ZoomLabel => $"{ZoomPercent:0}%";
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ActualSizeCommand { get; }
}
