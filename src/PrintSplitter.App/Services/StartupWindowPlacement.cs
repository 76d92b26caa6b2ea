/*
 * Keeps a window inside the primary work area at start-up: a window larger than the work area is
 * shrunk to it and one that lies partly outside is moved back in. Placement is best effort, so
 * any failure leaves the window where it is.
 */
using System.Windows;

namespace PrintSplitter.App.Services;

public static class StartupWindowPlacement
{
    /// <summary>
    /// Before layout (loaded false) the requested Width and Height are used; after the first
    /// Loaded the rendered size is. Returns whether the window now fits.
    /// </summary>
    public static bool TryFit(Window window, bool loaded)
    {
        try
        {
            if (window.WindowState != WindowState.Normal) return true;
            var area = SystemParameters.WorkArea;
            double width = loaded ? window.ActualWidth : window.Width;
            double height = loaded ? window.ActualHeight : window.Height;
            if (double.IsNaN(width) || double.IsNaN(height) || area.Width <= 0 || area.Height <= 0) return false;
            width = Math.Min(width, area.Width);
            height = Math.Min(height, area.Height);
            window.Width = width;
            window.Height = height;
            if (!double.IsNaN(window.Left))
                window.Left = Math.Clamp(window.Left, area.Left, area.Right - width);
            if (!double.IsNaN(window.Top))
                window.Top = Math.Clamp(window.Top, area.Top, area.Bottom - height);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
