/*
 * Closes documents and quits an owned office application only while an ownership check still
 * holds, reporting each step to an optional observer. Before each close, and before the final
 * quit, Guarded asks exclusivelyContains whether the application holds exactly the still-open set.
 * It stops on a false or throwing check, or a throwing action. ExclusivelyContains is such a
 * check: the count must equal the expected count, and each acquired item from 1 to count must
 * match a distinct unmatched expected object. Every acquisition is released even on early return,
 * and the count is reread to catch changes.
 */
namespace PrintSplitter.Rendering;

/// <summary>Office cleanup policy.</summary>
public static class OfficeCleanupPolicy
{
    /// <summary>
    /// Hands read to OfficeRejectedCallRetry.Run with a no-op second callback and the optional
    /// delay.
    /// </summary>
    internal static bool ReadExcelUserControl(Func<bool> read,Action<TimeSpan>? delay=null)=>OfficeRejectedCallRetry.Run(read,()=>{},delay);

    /// <summary>Closes each owned document, re-proves the transferred client owns only that set, then quits.</summary>
    public static bool TryCleanup(bool owned,IReadOnlyList<object> documents,Func<IReadOnlyList<object>,bool> exclusivelyContains,Action<object> close,Action quit)=>TryCleanup(owned,documents,exclusivelyContains,close,quit,null);
    /// <summary>
    /// When not owned, nothing is touched. A document leaves the list only after its close
    /// succeeds. With documents A and B, the steps are: check [A,B], close A; check [B], close B;
    /// check [], quit at index -1.
    /// </summary>
    internal static bool TryCleanup(bool owned,IReadOnlyList<object> documents,Func<IReadOnlyList<object>,bool> exclusivelyContains,Action<object> close,Action quit,Action<OfficeCleanupObservation>? observer)
    {if(!owned)return false;var remaining=documents.ToList();var closeCount=0;while(remaining.Count>0){if(!Guarded("CLOSE",closeCount++,remaining,exclusivelyContains,()=>close(remaining[0]),observer))return false;remaining.RemoveAt(0);}return Guarded("QUIT",-1,remaining,exclusivelyContains,quit,observer);}
    /// <summary>
    /// The check's elapsed time is taken before the action. The successful CHECK observation is
    /// emitted after the action runs, just before the action's result. Action exceptions are
    /// captured and turned into false, never rethrown.
    /// </summary>
    private static bool Guarded(string operation,int index,IReadOnlyList<object> remaining,Func<IReadOnlyList<object>,bool> exclusivelyContains,Action action,Action<OfficeCleanupObservation>? observer)
    {Notify(observer,new(operation,index,"GUARDED_INTENT",null,null,null,0));var started=System.Diagnostics.Stopwatch.GetTimestamp();bool owns;double elapsed;try{owns=exclusivelyContains(remaining);elapsed=System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;}catch(Exception error){Notify(observer,Observation("CHECK",index,"THREW",null,error,started));Notify(observer,new(operation,index,"SKIPPED",false,null,null,0));return false;}if(!owns){Notify(observer,new("CHECK",index,"RETURNED",false,null,null,elapsed));Notify(observer,new(operation,index,"SKIPPED",false,null,null,0));return false;}started=System.Diagnostics.Stopwatch.GetTimestamp();Exception? actionError=null;try{action();}catch(Exception error){actionError=error;}var result=Observation(operation,index,actionError==null?"RETURNED":"THREW",actionError==null,actionError,started);Notify(observer,new("CHECK",index,"RETURNED",true,null,null,elapsed));Notify(observer,result);return actionError==null;}
    /// <summary>
    /// A release that throws does not stop the loop; the method returns false if any one threw.
    /// </summary>
    internal static bool TryRelease(IReadOnlyList<object> values,Action<object> release,Action<OfficeCleanupObservation>? observer)
    {var complete=true;for(var index=0;index<values.Count;index++){Notify(observer,new("RELEASE",index,"INTENT",null,null,null,0));var started=System.Diagnostics.Stopwatch.GetTimestamp();Exception? error=null;try{release(values[index]);}catch(Exception incomplete){complete=false;error=incomplete;}Notify(observer,Observation("RELEASE",index,error==null?"RETURNED":"THREW",error==null,error,started));}return complete;}
    private static OfficeCleanupObservation Observation(string operation,int index,string state,bool? result,Exception? error,long started)=>new(operation,index,state,result,error?.GetType().FullName,error?.HResult,System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    /// <summary>
    /// Observer exceptions are swallowed, so reporting cannot change a cleanup outcome.
    /// </summary>
    private static void Notify(Action<OfficeCleanupObservation>? observer,OfficeCleanupObservation value){try{observer?.Invoke(value);}catch{}}
    /// <summary>Exact two-phase ownership proof: count before and after item acquisition, and no acquisition may be unassigned or reused.</summary>
    internal static bool ExclusivelyContains(IReadOnlyList<object> expected,Func<int> readCount,Func<int,object> acquireItem,Func<object,object,bool> sameIdentity,Action<object> releaseAcquisition,Action<int>? observedCount=null)
    {var count=readCount();observedCount?.Invoke(count);if(count!=expected.Count)return false;var matched=new HashSet<int>();for(var item=1;item<=count;item++){var acquisition=acquireItem(item);try{var index=-1;for(var candidate=0;candidate<expected.Count;candidate++)if(!matched.Contains(candidate)&&sameIdentity(acquisition,expected[candidate])){index=candidate;break;}if(index<0)return false;matched.Add(index);}finally{releaseAcquisition(acquisition);}}return readCount()==count;}
}
/// <summary>
/// Result is null for intent entries and false for skipped ones; HResult and ExceptionType are set
/// only when something threw.
/// </summary>
internal sealed record OfficeCleanupObservation(string Operation,int Index,string State,bool? Result,string? ExceptionType=null,int? HResult=null,double ElapsedMilliseconds=0);
