/*
 * Drives an Office application through late-bound COM calls and exposes small helper objects that
 * carry state into callbacks for closing, activation, cleanup checks, sheet selection and
 * visibility, page mapping and release tracing. CleanupCheckScope decides whether the documents
 * still open may be closed: the application must not be under user control, and its collection
 * must hold exactly the remaining handles. While it checks, it stores the counts and flags it saw,
 * so that later CHECK trace records can report them.
 */
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using PrintSplitter.Application;
namespace PrintSplitter.Rendering;
public static partial class OfficeWorkerHost
{
    private sealed partial class OfficeAutomationSession
    {
        internal void CloseObject(object value)
        {
            // The ownership probe is closed by its own routine, based on the engine kind, rather
            // than by the generic late-bound Close.
            if(value==ownershipProbe){CloseProbe(value,request.Engine.Kind);return;}
            // PowerPoint's Close takes no arguments, while Word and Excel take a SaveChanges flag,
            // so false discards edits.
            if(request?.Engine.Kind==OfficeDocumentKind.Pptx)((dynamic)value).Close();
            else ((dynamic)value).Close(false);
        }

        internal void QuitApplication()=>appObject.Quit();
    }
    private sealed class EngineActivation
    {
        public Type type;
        public OfficeWorkerHost.OfficeAutomationSession session;

        internal object Activate()
        {
            // The flag is set before creation, so it reads true even when CreateInstance throws.
            session.activationAttempted=true;
            return Activator.CreateInstance(type)??throw new InvalidOperationException("ENGINE_ACTIVATION_FAILED");
        }
    }
    private sealed class CleanupCheckScope
    {
        public int?expectedCount;
        public int?observedCount;
        public bool?userControlled;
        public bool?collectionAvailable;
        public object[]handles;
        public OfficeWorkerHost.ReleaseTraceScope release;
        public Action<int>countObserver;

        internal bool CheckRemaining(IReadOnlyList<object>remaining)
        {
            // Fields are reset on each call so that a trace never shows values left over from an
            // earlier check.
            expectedCount=remaining.Count;
            observedCount=null;
            userControlled=null;
            object collection=release.session.collectionObject;
            collectionAvailable=collection!=null;
            // With no collection, ownership cannot be checked, so the documents are treated as not
            // ours.
            if(collection==null)return false;
            // Visibility stands in for user control in PowerPoint, and Excel has its own reader.
            // Any other engine reads UserControl directly.
            userControlled=release.session.request?.Engine.Kind==OfficeDocumentKind.Pptx
                ?Convert.ToInt32(release.session.appObject.Visible)!=0
                :release.session.request?.Engine.Kind==OfficeDocumentKind.Xlsx
                ?OfficeCleanupPolicy.ReadExcelUserControl(release.session.ReadUserControl,null)
                :Convert.ToBoolean(release.session.appObject.UserControl);
            // A null userControlled also fails this test. The ??= caches one observer delegate so
            // repeated checks reuse it.
            return userControlled==false&&OfficeWorkerHost.ExclusivelyContains(collection,remaining,countObserver??=RecordObservedCount);
        }

        internal void RecordObservedCount(int count)=>observedCount=count;

        internal void RecordObservation(OfficeCleanupObservation observation)
        {
            var trace=release.trace;
            if(trace==null)return;
            // A negative Index marks an application-level record. The check flags and counts are
            // attached only to CHECK operations and are null for all others.
            trace.Record(observation,observation.Index<0?"instance":release.session.RoleForObject(handles[observation.Index]),observation.Operation=="CHECK"?collectionAvailable:null,observation.Operation=="CHECK"?userControlled:null,observation.Operation=="CHECK"?expectedCount:null,observation.Operation=="CHECK"?observedCount:null);
        }
    }
    private sealed class SheetSelectionScope
    {
        public dynamic sheets;
        public OfficeWorksheet[]selected;

        /// <summary>
        /// Matching is by name, so any sheet named like a chosen one counts as selected.
        /// </summary>
        internal bool IsUnselected(OfficeWorksheet s)=>selected.All(chosen=>chosen.Name!=s.Name);
    }
    private sealed class SelectedSheetLookup
    {
        public OfficeWorksheet selectedSheet;
        public OfficeWorkerHost.SheetSelectionScope selection;

        internal object GetSheet()=>selection.sheets.Item[selectedSheet.Index];
    }
    private sealed class SheetVisibilityScope
    {
        public dynamic sheet;

        internal string GetName()=>(string)sheet.Name;

        /// <summary>
        /// Excel's xlSheetVisible value.
        /// </summary>
        internal void ShowSheet()=>sheet.Visible=-1;
    }
    private sealed class SheetEntryLookup
    {
        public OfficeWorksheet entry;
        public OfficeWorkerHost.SheetSelectionScope selection;

        internal object GetSheet()=>selection.sheets.Item[entry.Index];
    }
    private sealed class SheetHideScope
    {
        public dynamic sheetObject;

        /// <summary>
        /// Excel's xlSheetHidden value.
        /// </summary>
        internal void HideSheet()=>sheetObject.Visible=0;
    }
    private sealed class PageMappingScope
    {
        public PageDescriptor[]mapping;

        /// <summary>
        /// Index is the page's position, so mapping needs an entry for every page. For example,
        /// index 2 takes mapping[2]'s worksheet and page number, and every other field is copied
        /// unchanged.
        /// </summary>
        internal PageDescriptor ApplyMapping(PageDescriptor page,int index)=>page with{
            Worksheet=mapping[index].Worksheet,WorksheetPage=mapping[index].WorksheetPage};
    }
    private sealed class ReleaseTraceScope
    {
        public OfficeCleanupTrace trace;
        public string[]releaseRoles;
        public OfficeWorkerHost.OfficeAutomationSession session;

        /// <summary>
        /// releaseRoles is indexed like the released handles, and nothing is recorded when there is
        /// no trace.
        /// </summary>
        internal void RecordRelease(OfficeCleanupObservation observation)=>trace?.Record(observation,releaseRoles[observation.Index],null,null,null,null);

        internal void RecordInstance(OfficeCleanupObservation observation)=>trace?.Record(observation,"instance",null,null,null,null);
    }
}
