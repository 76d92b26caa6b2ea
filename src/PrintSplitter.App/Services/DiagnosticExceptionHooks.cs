/*
 * Subscribes to the dispatcher, app-domain and unobserved-task exception events for the object's
 * lifetime. Dispatcher and domain failures are forwarded to the fatal callback, and unobserved
 * task failures go to the other callback. Dispose removes all three subscriptions exactly once.
 */
using System.Windows.Threading;
namespace PrintSplitter.App.Services;
public sealed class DiagnosticExceptionHooks : IDisposable
{
    private readonly Dispatcher _dispatcher; private readonly Action<Exception> _fatal, _unobserved; private int _disposed;
    public DiagnosticExceptionHooks(Dispatcher dispatcher, Action<Exception> fatal, Action<Exception> unobserved) { _dispatcher=dispatcher; _fatal=fatal; _unobserved=unobserved; dispatcher.UnhandledException += OnDispatcher; AppDomain.CurrentDomain.UnhandledException += OnDomain; TaskScheduler.UnobservedTaskException += OnTask; }
    private void OnDispatcher(object sender, DispatcherUnhandledExceptionEventArgs args) => Report(_fatal,args.Exception);
    /// <summary>
    /// ExceptionObject can be a non-Exception object, and such objects are dropped.
    /// </summary>
    private void OnDomain(object sender, UnhandledExceptionEventArgs args) { if (args.ExceptionObject is Exception error) Report(_fatal,error); }
    private void OnTask(object? sender, UnobservedTaskExceptionEventArgs args) => Report(_unobserved,args.Exception);
    /// <summary>
    /// A failure inside a callback is swallowed so reporting cannot raise a second error inside the
    /// event handler. Out-of-memory, stack overflow and access violation failures still propagate.
    /// </summary>
    private static void Report(Action<Exception> report, Exception error) { try { report(error); } catch (Exception observerFailure) when (observerFailure is not OutOfMemoryException and not StackOverflowException and not AccessViolationException) { } }
    /// <summary>
    /// Interlocked.Exchange turns a repeated or concurrent Dispose into a no-op.
    /// </summary>
    public void Dispose() { if (Interlocked.Exchange(ref _disposed,1)!=0) return; _dispatcher.UnhandledException -= OnDispatcher; AppDomain.CurrentDomain.UnhandledException -= OnDomain; TaskScheduler.UnobservedTaskException -= OnTask; }
}
