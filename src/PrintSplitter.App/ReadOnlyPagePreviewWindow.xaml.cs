/*
 * Shows a page preview by using the given preview view model as DataContext.
 */
using System.Windows;
using PrintSplitter.App.ViewModels;

namespace PrintSplitter.App;

public partial class ReadOnlyPagePreviewWindow : Window
{
    public ReadOnlyPagePreviewWindow(ReadOnlyPagePreviewViewModel preview)
    {
        InitializeComponent();
        DataContext = preview;
    }
}
