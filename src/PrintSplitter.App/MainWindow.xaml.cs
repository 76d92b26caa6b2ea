/*
 * Hosts the main view: file drops and keyboard shortcuts are passed to the MainViewModel found in
 * DataContext, and closing the window becomes a guarded shutdown. Drag handlers set IsDragOver
 * only when the view model accepts drops and the source allows Copy, and a drop imports the
 * dropped paths. A close is cancelled first while the UI is sealed and disabled. A
 * PrintShutdownCoordinator is then asked, round by round, until it reports Stopped. The window
 * then calls Close again with _closeAllowed set, so the second Closing pass goes through.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PrintSplitter.App.Services;
using PrintSplitter.App.ViewModels;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.App;

public partial class MainWindow : System.Windows.Window
{
    private PrintShutdownCoordinator? _shutdown;
    /// <summary>
    /// Stays true while the async close loop runs, so further close attempts are cancelled without
    /// starting a second loop.
    /// </summary>
    private bool _closePending;
    /// <summary>
    /// Set just before the final Close() so that the re-entered OnNormalClosing returns at once.
    /// </summary>
    private bool _closeAllowed;
    /// <summary>
    /// Limits the Loaded placement pass to the first Loaded event, since Loaded can fire again
    /// later.
    /// </summary>
    private bool _startupPlacementAttempted;
    public bool GracefulCloseCompleted { get; private set; }
    /// <summary>
    /// When false, closing goes ahead without any print shutdown coordination.
    /// </summary>
    public bool GracefulCloseProtectionEnabled { get; set; } = true;

    public MainWindow()
    {
        InitializeComponent();
        // Placement is tried twice: once when the native window handle exists, and again with the
        // flag true on the first Loaded.
        SourceInitialized += delegate { StartupWindowPlacement.TryFit(this, false); };
        Loaded += delegate
        {
            if (_startupPlacementAttempted) { return; }
            _startupPlacementAttempted = true;
            StartupWindowPlacement.TryFit(this, true);
        };
        Closing += OnNormalClosing;
    }

    protected override void OnPreviewDragEnter(System.Windows.DragEventArgs e)
    {
        base.OnPreviewDragEnter(e);
        // Only file drops are handled here; other data formats get no drag feedback from this
        // window.
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop, false)) { return; }
        if (DataContext is MainViewModel viewModel && viewModel.CanDropSourceFiles && (e.AllowedEffects & System.Windows.DragDropEffects.Copy) == System.Windows.DragDropEffects.Copy)
        {
            viewModel.IsDragOver = true;
        }
    }

    protected override void OnPreviewDragOver(System.Windows.DragEventArgs e)
    {
        base.OnPreviewDragOver(e);
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop, false)) { return; }
        var acceptDrop = DataContext is MainViewModel viewModel &&
                         viewModel.CanDropSourceFiles &&
                         (e.AllowedEffects & System.Windows.DragDropEffects.Copy) == System.Windows.DragDropEffects.Copy;
        // IsDragOver is worked out again on every DragOver, so the highlight clears if
        // CanDropSourceFiles turns false during the drag.
        if (DataContext is MainViewModel dropTargetViewModel)
        {
            dropTargetViewModel.IsDragOver = acceptDrop;
        }
        e.Effects = acceptDrop ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnPreviewDragLeave(System.Windows.DragEventArgs e)
    {
        base.OnPreviewDragLeave(e);
        if (DataContext is MainViewModel viewModel) { viewModel.IsDragOver = false; }
    }

    protected override void OnPreviewDrop(System.Windows.DragEventArgs e)
    {
        base.OnPreviewDrop(e);
        if (DataContext is MainViewModel viewModel) { viewModel.IsDragOver = false; }
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop, false)) { return; }
        // A file drop is marked handled with no effect before the checks, so a refused drop is
        // consumed here. Only a successful import reports Copy.
        e.Effects = System.Windows.DragDropEffects.None;
        e.Handled = true;
        if (DataContext is MainViewModel importViewModel &&
            importViewModel.CanDropSourceFiles &&
            (e.AllowedEffects & System.Windows.DragDropEffects.Copy) == System.Windows.DragDropEffects.Copy &&
            e.Data.GetData(System.Windows.DataFormats.FileDrop, false) is string[] droppedFiles)
        {
            importViewModel.ImportDroppedSourceFiles(droppedFiles);
            e.Effects = System.Windows.DragDropEffects.Copy;
        }
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Keys already handled by a child element are left alone.
        if (e.Handled || DataContext is not MainViewModel viewModel) { return; }
        if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Modifiers must match exactly, so Ctrl+Shift+O does not match. The key is marked
            // handled only when the view model reports that the shortcut ran.
            if (viewModel.TryExecuteAddFilesShortcut()) { e.Handled = true; }
            return;
        }
        if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (viewModel.TryExecuteRefreshShortcut()) { e.Handled = true; }
            return;
        }
        // Delete is ignored while a text or password box has focus, so it still edits text there.
        if (e.Key == Key.Delete &&
            Keyboard.Modifiers == ModifierKeys.None &&
            !IsTextInputFocused() &&
            viewModel.TryExecuteDeleteSelectedSourceShortcut())
        {
            e.Handled = true;
        }
    }

    private static bool IsTextInputFocused()
    {
        return Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.PasswordBox;
    }

    public void ApplyLaunchProfile(ClientLaunchProfile profile)
    {
        Title = profile.WindowTitle;
        SafetyNoticeText.Text = profile.SafetyNotice;
    }

    private async void OnNormalClosing(object? sender, CancelEventArgs e)
    {
        // The second pass after a graceful stop, or a disabled protection, lets the close go
        // ahead.
        if (_closeAllowed || !GracefulCloseProtectionEnabled) { return; }
        if (DataContext is not MainViewModel viewModel) { return; }
        // Cancel must be set before the first await, because the Closing event reads it when the
        // handler returns at that await.
        e.Cancel = true;
        if (_closePending) { return; }
        _closePending = true;
        var closeAdmission = viewModel.SealUiForShutdown();
        // The coordinator is created once and reused by later close attempts.
        _shutdown ??= new PrintShutdownCoordinator(viewModel.PrintShutdownParticipant, viewModel.PauseForShutdownAsync);
        var content = Content as System.Windows.UIElement;
        if (content is not null) { content.IsEnabled = false; }
        try
        {
            // Yields at Background priority so the disabled UI is rendered before the wait begins.
            await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Background);
            while (true)
            {
                // Each round waits up to 15 seconds and has no cancellation token.
                var result = await _shutdown.RequestCloseAsync(TimeSpan.FromSeconds(15), default);
                if (result == PrintShutdownState.Stopped)
                {
                    await viewModel.StopActivationAsync();
                    // If the admission is no longer current after activation stops, the close is
                    // dropped silently. The finally block then disposes the admission and enables
                    // the UI again.
                    if (!closeAdmission.IsCurrent) { return; }
                    GracefulCloseCompleted = true;
                    _closeAllowed = true;
                    // Re-enters OnNormalClosing, which now returns at its first check.
                    Close();
                    return;
                }
                // Any result other than Stopped or Waiting counts as blocked: the user is warned
                // and the loop ends.
                if (result != PrintShutdownState.Waiting)
                {
                    viewModel.ReportShutdownBlocked();
                    _ = MessageBox.Show(this, SR.Get("App.Shutdown.NotConfirmed"), SR.Get("App.Shutdown.NotConfirmedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                }
                viewModel.ReportShutdownWaiting();
                // The prompt defaults to No. Yes starts another 15-second round, and any other
                // answer gives up the close.
                if (MessageBox.Show(this, SR.Get("App.Shutdown.WaitPrompt"), SR.Get("App.Shutdown.WaitTitle"), MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    break;
                }
            }
            // Reached only after a break; the coordinator goes back to normal operation and the
            // window stays open.
            _shutdown.ReturnToApplication();
            viewModel.ReportShutdownReturned();
        }
        catch
        {
            // Any exception from the loop keeps the window open, with the same hand-back to normal
            // operation as a refused close.
            _closeAllowed = false;
            _shutdown.ReturnToApplication();
            viewModel.ReportShutdownBlocked();
            _ = MessageBox.Show(this, SR.Get("App.Shutdown.Incomplete"), SR.Get("App.Shutdown.IncompleteTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _closePending = false;
            // The admission is kept only when the window is really closing. In every other path it
            // is released.
            if (!_closeAllowed) { closeAdmission.Dispose(); }
            if (content is not null) { content.IsEnabled = true; }
        }
    }
}
