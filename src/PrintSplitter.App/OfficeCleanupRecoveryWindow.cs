/*
 * A guided two-step recovery dialog for the root folder passed in. Inspect opens an
 * OfficeCleanupRecoverySession and shows its review. Commit is enabled only when the review has no
 * blockers and the user has ticked both confirmation boxes, and it then commits against that
 * review's ID. While either step runs, _busy disables all inputs and blocks the window close.
 * After a successful commit every control stays disabled.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrintSplitter.Domain.Localization;
using PrintSplitter.Rendering;

namespace PrintSplitter.App;

public sealed class OfficeCleanupRecoveryWindow : Window
{
    private readonly string _root;
    private readonly TextBlock _status;
    private readonly CheckBox _saved;
    private readonly CheckBox _closed;
    private readonly Button _inspect;
    private readonly Button _commit;
    /// <summary>
    /// Owned by this window: it is disposed before a new inspection, after a successful commit, and
    /// when the window closes.
    /// </summary>
    private OfficeCleanupRecoverySession? _session;
    private bool _busy;
    private bool _committed;

    public OfficeCleanupRecoveryWindow(string root)
    {
        _root = root;
        Title = SR.Get("App.OfficeRecovery.WindowTitle"); Width = 760; Height = 440; MinWidth = 620; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = SR.Get("App.OfficeRecovery.Heading"), FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = SR.Get("App.OfficeRecovery.Subtitle"), Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
        _status = new TextBlock { Text = SR.Get("App.OfficeRecovery.InitialStatus"), Margin = new Thickness(0, 10, 0, 14), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(_status);
        _saved = new CheckBox { Content = SR.Get("App.OfficeRecovery.CheckSaved"), Margin = new Thickness(0, 6, 0, 0) }; panel.Children.Add(_saved);
        _closed = new CheckBox { Content = SR.Get("App.OfficeRecovery.CheckClosed"), Margin = new Thickness(0, 6, 0, 12) }; panel.Children.Add(_closed);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        _inspect = new Button { Content = SR.Get("App.OfficeRecovery.InspectBtn"), MinWidth = 110, Margin = new Thickness(0, 0, 10, 0) };
        _commit = new Button { Content = SR.Get("App.OfficeRecovery.CommitBtn"), MinWidth = 140, IsEnabled = false };
        actions.Children.Add(_inspect); actions.Children.Add(_commit); panel.Children.Add(actions);
        Content = new ScrollViewer { Content = panel, Background = Brushes.White, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _saved.Checked += delegate { UpdateState(); }; _saved.Unchecked += delegate { UpdateState(); };
        _closed.Checked += delegate { UpdateState(); }; _closed.Unchecked += delegate { UpdateState(); };
        _inspect.Click += async delegate { await InspectAsync(); };
        _commit.Click += async delegate { await CommitAsync(); };
        // The close is refused while a step runs, so the session is never disposed during an
        // inspection or commit.
        Closing += delegate(object? _, CancelEventArgs args) { if (_busy) { args.Cancel = true; return; } _session?.Dispose(); };
    }

    private void UpdateState()
    {
        _inspect.IsEnabled = !_busy && !_committed;
        _saved.IsEnabled = !_busy && !_committed;
        _closed.IsEnabled = !_busy && !_committed;
        // For example, no blockers with only the saved box ticked leaves Commit disabled; both
        // boxes must be ticked.
        _commit.IsEnabled = !_busy && !_committed && _session is not null && _session.Review.Blockers.Count == 0 && _saved.IsChecked == true && _closed.IsChecked == true;
    }

    private async Task InspectAsync()
    {
        // The confirmations are cleared on every inspection, so they must be given again for the
        // new review.
        _busy = true; _saved.IsChecked = false; _closed.IsChecked = false; UpdateState();
        _status.Text = SR.Get("App.OfficeRecovery.Inspecting");
        // If the inspection throws, _session stays null and Commit stays disabled until an
        // inspection succeeds.
        _session?.Dispose(); _session = null;
        try
        {
            _session = await OfficeCleanupRecoverySession.InspectAsync(_root);
            var review = _session.Review;
            // Blockers are shown one per line; otherwise the run and evidence counts are shown.
            _status.Text = review.Blockers.Count == 0
                ? SR.Format("App.OfficeRecovery.ReadyToCommit", review.RunCount, review.EvidenceCount)
                : SR.Format("App.OfficeRecovery.Blocked", string.Join("\n", review.Blockers));
        }
        catch (Exception error)
        {
            _status.Text = SR.Format("App.OfficeRecovery.CannotRecoverPrefix", error.Message);
        }
        finally { _busy = false; UpdateState(); }
    }

    private async Task CommitAsync()
    {
        // Checks the enabled state again, because the click can arrive after a state change.
        if (!_commit.IsEnabled || _session is null) { return; }
        _busy = true; UpdateState(); _status.Text = SR.Get("App.OfficeRecovery.Committing");
        try
        {
            // Passes the ID of the reviewed session together with both confirmations.
            var removed = await _session.CommitAsync(_session.Review.ReviewId, _saved.IsChecked == true, _closed.IsChecked == true);
            // _committed disables every control for the rest of the window's life.
            _committed = true; _status.Text = SR.Format("App.OfficeRecovery.Committed", removed); _session.Dispose(); _session = null;
        }
        catch (Exception error)
        {
            // The session is kept on failure; with both boxes still ticked, UpdateState enables
            // Commit again so the user can retry.
            _status.Text = SR.Format("App.OfficeRecovery.CommitFailed", error.Message);
        }
        finally { _busy = false; UpdateState(); }
    }
}
