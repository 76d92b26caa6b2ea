/*
 * The COM state of one worker run that OfficeWorkerHost's callback scopes read: the request, the
 * application, its document collection and the probe and document handles.
 */
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

public static partial class OfficeWorkerHost
{
    private sealed partial class OfficeAutomationSession
    {
        internal OfficeWorkerRequest? request;
        internal dynamic appObject = null!;
        internal object? collectionObject, documentObject, ownershipProbe;
        internal bool activationAttempted;

        /// <summary>Excel's UserControl, read through the rejected-call retry.</summary>
        internal bool ReadUserControl() => Convert.ToBoolean(appObject.UserControl);

        internal string RoleForObject(object handle) =>
            ReferenceEquals(handle, ownershipProbe) ? "ownership-probe" : ReferenceEquals(handle, documentObject) ? "document" : "instance";
    }
}
