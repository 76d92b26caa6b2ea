/*
 * Handles the Office-document side of the main view model. It exposes the engine choices and
 * preview documents, plus the commands that inspect workbook sheets, load or cancel a page
 * preview, and cancel document preparation. The prompt flags for a canvas mismatch, a mixed
 * workbook and a single available engine are computed from the current sources and draft, so a
 * prompt goes away once its source is removed or its option is set. InitializeOffice must run
 * first, because it stores the normalizer, catalog and preview provider and creates every command.
 */
using PrintSplitter.App.Services;
using PrintSplitter.Application;
using PrintSplitter.Domain;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Rendering;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrintSplitter.App.ViewModels;
public sealed partial class MainViewModel
{
    public ObservableCollection<Choice<OfficeEngineFamily>> OfficeEngineChoices { get; } = [];
    public ObservableCollection<PreviewDocumentChoice> PreviewDocuments { get; } = [];
    public ICommand InspectWorksheetsCommand { get; private set; } = null!;
    public ICommand LoadPreviewPageCommand { get; private set; } = null!;
    public ICommand CancelPreviewPageCommand { get; private set; } = null!;
    public ICommand CancelPreparationCommand { get; private set; } = null!;
    public ICommand OpenPagePreviewCommand { get; private set; } = null!;
    public ICommand OpenOfficeCleanupRecoveryCommand { get; private set; } = null!;
    public ICommand EnableFitAndRefreshPreviewCommand { get; private set; } = null!;
    public ICommand SeparateWorksheetsAndRefreshPreviewCommand { get; private set; } = null!;
    public ICommand SelectQuickOfficeEngineCommand { get; private set; } = null!;

    /// <summary>
    /// The prompt shows only while the flagged source is still in Sources and has not yet been set
    /// to fit the selected paper.
    /// </summary>
    public bool HasCanvasMismatchPrompt => _canvasMismatchSource != null && Sources.Contains(_canvasMismatchSource) && !_canvasMismatchSource.FitOfficeToSelectedPaper;
    public string CanvasMismatchMessage { get => _canvasMismatchMessage; private set => SetProperty(ref _canvasMismatchMessage, value); }
    public bool CanEnableFitAndRefreshPreview => CanEditDraft && HasCanvasMismatchPrompt && HasSelectedPrinters;
    /// <summary>
    /// The prompt shows only while the flagged workbook is still present and neither separates
    /// worksheets nor forces the whole document.
    /// </summary>
    public bool HasMixedWorkbookPrompt => _mixedWorkbookSource != null && Sources.Contains(_mixedWorkbookSource) && !_mixedWorkbookSource.SeparateWorksheets && !_mixedWorkbookSource.ForceWholeDocument;
    public string MixedWorkbookMessage { get => _mixedWorkbookMessage; private set => SetProperty(ref _mixedWorkbookMessage, value); }
    public bool CanSeparateWorksheetsAndRefreshPreview => CanEditDraft && HasMixedWorkbookPrompt && HasSelectedPrinters;
    /// <summary>
    /// The quick choice is offered only when Office sources exist, no engine is selected and
    /// exactly one engine is available.
    /// </summary>
    public bool HasQuickOfficeEnginePrompt => CanEditDraft && HasOfficeSources && SelectedOfficeEngine == null && OfficeEngineChoices.Count == 1;
    public string QuickOfficeEngineMessage => OfficeEngineChoices.Count == 1 ? SR.Format("Vm.Office.QuickEngineMsg", OfficeEngineChoices[0].Label) : string.Empty;
    /// <summary>
    /// With more or fewer than one engine the button shows a fallback label. In simple mode at
    /// wizard step 2 with printers chosen, it offers to pick the engine and preview together;
    /// otherwise it names the engine.
    /// </summary>
    public string QuickOfficeEngineButtonLabel => OfficeEngineChoices.Count != 1
        ? SR.Get("Vm.Office.QuickEngineFallback")
        : !AdvancedMode && WizardStep == 2 && HasSelectedPrinters
            ? SR.Get("Vm.Office.QuickEngineAndPreview")
            : SR.Format("Vm.Office.QuickEnginePrefix", OfficeEngineChoices[0].Label);

    /// <summary>
    /// The image must be a frozen BitmapSource, because it is handed as is to a separate preview
    /// view model. The dialog service must also implement the presenter interface that the command
    /// casts to.
    /// </summary>
    public bool CanOpenPagePreview => !UiAdmissionSealed && !IsBusy && PreviewCurrent && SelectedPreviewDocument != null && PreviewPageImage is BitmapSource { IsFrozen: true } && _dialogs is IPagePreviewPresenter;
    public bool CanCancelPreparation => _officePreparation != null;
    public bool HasOfficeSources => Sources.Any(s => s.IsOffice);

    public Choice<OfficeEngineFamily>? SelectedOfficeEngine { get => _selectedOfficeEngine; set { if (SetDraftProperty(ref _selectedOfficeEngine, value)) MarkPreviewDirty(); } }
    public string OfficeStatus { get => _officeStatus; private set => SetProperty(ref _officeStatus, value); }
    /// <summary>
    /// Changing the document cancels any load in progress, returns to page 1 and clears the shown
    /// image.
    /// </summary>
    public PreviewDocumentChoice? SelectedPreviewDocument { get => _selectedPreviewDocument; set { if (SetDraftProperty(ref _selectedPreviewDocument, value)) { _previewLoading?.Cancel(); PreviewPageNumber = 1; PreviewPageImage = null; } } }
    /// <summary>
    /// Changing the page cancels any load in progress and clears the image until the new page is
    /// requested.
    /// </summary>
    public int PreviewPageNumber { get => _previewPageNumber; set { if (SetDraftProperty(ref _previewPageNumber, value)) { _previewLoading?.Cancel(); PreviewPageImage = null; PreviewPageCaption = SR.Get("Vm.Office.PreviewPageChanged"); } } }
    public ImageSource? PreviewPageImage { get => _previewPageImage; private set { if (SetProperty(ref _previewPageImage, value)) NotifyPagePreviewState(); } }
    public string PreviewPageCaption { get => _previewPageCaption; private set => SetProperty(ref _previewPageCaption, value); }
    /// <summary>
    /// A square page has equal width and height and is labelled portrait.
    /// </summary>
    public string PreviewPageOrientationBadge => PreviewPageImage is BitmapSource image
        ? image.PixelWidth <= image.PixelHeight ? SR.Get("Vm.Preview.OrientationPortrait") : SR.Get("Vm.Preview.OrientationLandscape")
        : string.Empty;

    private void InitializeOffice(IDocumentNormalizer normalizer, IOfficeEngineCatalog catalog, IDocumentPreviewProvider provider)
    {
        _normalizer = normalizer;
        _officeCatalog = catalog;
        _previewProvider = provider;
        // The cast relies on the CanExecute check that _dialogs implements the recovery presenter.
        // Failures go to HandleError.
        OpenOfficeCleanupRecoveryCommand = new RelayCommand(() => { try { ((IOfficeCleanupRecoveryPresenter)_dialogs).OpenOfficeCleanupRecovery(); OfficeStatus = SR.Get("Vm.Office.OpenedRecovery"); } catch (Exception ex) { HandleError(ex); } }, () => !UiAdmissionSealed && !IsBusy && _dialogs is IOfficeCleanupRecoveryPresenter);
        OpenPagePreviewCommand = new RelayCommand(() =>
        {
            // State is checked again because it can change between CanExecute and execution.
            if (!CanOpenPagePreview) return;
            try { ((IPagePreviewPresenter)_dialogs).ShowPagePreview(new ReadOnlyPagePreviewViewModel(SR.Format("Vm.Office.ReadOnlyPreviewSuffix", SelectedPreviewDocument!.Name), PreviewPageCaption, (BitmapSource)PreviewPageImage!)); }
            catch (Exception ex) { HandleError(ex); }
        }, () => CanOpenPagePreview);
        CancelPreparationCommand = new RelayCommand(() => _officePreparation?.Cancel(), () => CanCancelPreparation);
        CancelPreviewPageCommand = new RelayCommand(() => _previewLoading?.Cancel(), () => _previewLoading != null);
        InspectWorksheetsCommand = new AsyncRelayCommand(() => RunDocumentAsync(async ct =>
        {
            var source = SelectedSource ?? throw new DomainValidationException(SR.Get("Vm.Office.SelectXlsx"));
            if (!source.IsWorkbook) throw new DomainValidationException(SR.Get("Vm.Office.OnlyXlsxHasSheets"));
            // The package is inspected on the thread pool. The token passed to Task.Run only stops
            // a run that has not started, so cancellation is checked again afterwards to keep a
            // cancelled inspection from replacing the worksheets.
            var inspection = await Task.Run(() => OfficePackageInspector.Inspect(source.Path), ct);
            ct.ThrowIfCancellationRequested();
            source.SetWorksheets(inspection.Worksheets.Select(s => (s.Name, s.Index, s.Hidden)));
            OfficeStatus = SR.Get("Vm.Office.WorksheetsLoaded");
        }), () => CanEditDraft && SelectedSource?.IsWorkbook == true);
        // Loading a page requires an up-to-date preview and a preview provider set by
        // InitializeOffice.
        LoadPreviewPageCommand = new AsyncRelayCommand(() => RunDocumentAsync(LoadPreviewPageAsync), () => !UiAdmissionSealed && !IsBusy && PreviewCurrent && _previewProvider != null);
        EnableFitAndRefreshPreviewCommand = new AsyncRelayCommand(() => RunDocumentAsync(EnableFitAndRefreshPreviewAsync), () => CanEnableFitAndRefreshPreview);
        SeparateWorksheetsAndRefreshPreviewCommand = new AsyncRelayCommand(() => RunDocumentAsync(SeparateWorksheetsAndRefreshPreviewAsync), () => CanSeparateWorksheetsAndRefreshPreview);
        SelectQuickOfficeEngineCommand = new AsyncRelayCommand(() => RunDocumentAsync(SelectQuickOfficeEngineAsync), () => HasQuickOfficeEnginePrompt);
    }
}
