/*
 * Switches every WPF window in this process to software-only rendering.
 */
using System.Windows.Interop;
using System.Windows.Media;

namespace PrintSplitter.App;

internal static class RenderingCompatibility
{
    public static void ApplyProcessPolicy()
    {
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }
}
