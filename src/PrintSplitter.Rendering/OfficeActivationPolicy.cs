/*
 * Calls the supplied factory only when the process is user-interactive and the session id is
 * positive.
 */
namespace PrintSplitter.Rendering;

internal static class OfficeActivationPolicy
{
    internal static object Activate(bool userInteractive, int sessionId, Func<object> createApplication)
    {
        if(!userInteractive || sessionId<=0) throw new InvalidOperationException("OFFICE_INTERACTIVE_CONTEXT_REQUIRED");
        return createApplication();
    }
}
