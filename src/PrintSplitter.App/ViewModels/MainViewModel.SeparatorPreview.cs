/*
 * Renders the separator page of the current preview batch to a PNG and shows it as a frozen
 * bitmap, but only if the draft revision is unchanged once rendering finishes.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrintSplitter.App;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Rendering;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using BitmapCacheOption = System.Windows.Media.Imaging.BitmapCacheOption;

namespace PrintSplitter.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private sealed record PrintDefaults(string Paper, DuplexMode Duplex, PrintColorMode Color, string PrinterId);

    private async Task ShowSeparatorPreviewAsync(CancellationToken cancellationToken)
    {
        // The first child job with at least one separator page is the one previewed.
        var separatorJob = _preview?.ChildJobs.FirstOrDefault(j => j.SeparatorPageCount > 0);
        if (separatorJob is null || !PreviewCurrent)
        {
            throw new DomainValidationException(SR.Get("Vm.Wizard.EnableSeparatorFirst"));
        }

        // Captured before the await so that an edit made during rendering discards the stale
        // image.
        var revision = _draftRevision;
        var pageSize = XpsDocumentRenderer.GetPageSize(separatorJob.Settings);
        // The token is not passed to rendering; cancellation is checked only after it returns.
        var page = await SeparatorPageRenderer.RenderAsync(separatorJob, pageSize.Width, pageSize.Height, 96, default);
        cancellationToken.ThrowIfCancellationRequested();
        if (revision != _draftRevision)
        {
            return;
        }

        using var stream = new MemoryStream(page.Png);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so disposing the stream afterwards is
        // fine.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap immutable and usable from any thread.
        image.Freeze();
        PreviewPageImage = image;
        PreviewPageCaption = SR.Get("Vm.Wizard.SeparatorPreviewCaption");
    }
}
