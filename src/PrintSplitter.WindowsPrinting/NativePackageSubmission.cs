/*
 * Runs one native submission on a dedicated background thread and returns two tasks. The receipt
 * is set once acceptance is known or judged uncertain, and the lifetime is set after the session
 * is disposed. The thread creates and writes the session, waits for the first status, cancels the
 * job on an error or fault, and waits for a final completion. Callers can pass their own session
 * factory and an evidence callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.WindowsPrinting;

internal static class NativePackageSubmission
{
    internal static NativeSubmissionOperation Start(
        PrintSubmissionRequest request,
        Func<PrintSubmissionRequest, INativePackageSession>? create = null,
        Action<NativeCompletionEvidence>? completed = null)
    {
        var receipt = new TaskCompletionSource<PrintSubmissionResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var lifetime = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            INativePackageSession? session = null;
            var apiSubmitted = false;
            var compensated = false;
            try
            {
                // If creation or writing throws while MayHaveSubmitted is still false, the receipt
                // reports a retryable preparation failure.
                session = (create ?? (r => new NativePackageSession(r))).Invoke(request);
                session.WriteAndClose();
                apiSubmitted = true;
                // Blocks this thread until the sink reports an ID, a completion, an error or a
                // fault.
                session.Status.StatusAvailable.GetAwaiter().GetResult();
                var observed = session.Status.Snapshot;
                // Acceptance requires a job ID reported by native status without a
                // protocol fault; otherwise the outcome is uncertain.
                receipt.TrySetResult(observed.JobId is { } acceptedId && !observed.ProtocolFault
                    ? new PrintSubmissionResult(true, acceptedId, SubmissionFailureKind.None, null, null)
                    : Unknown(observed.JobId, "NATIVE_PACKAGE_NO_ACCEPTANCE_RECEIPT"));
                // The receipt is already set, so a fault or negative error here only triggers
                // best-effort cancellation, and compensated records the attempt.
                if (observed.ProtocolFault || observed.ErrorCode < 0)
                {
                    compensated = true;
                    try { session.CancelOwnedTarget(); }
                    catch (Exception)
                    {
                        // Cancellation is best effort; the terminal wait below still applies.
                    }
                }
                // Blocks until a completion is recorded, so the session is disposed only after the
                // job's final status.
                session.Status.TerminalAvailable.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // TrySetResult leaves an earlier receipt in place, so this decides the outcome
                // only when none was set. Once MayHaveSubmitted is true, a failure is uncertain
                // rather than retryable.
                receipt.TrySetResult(session is not null && session.MayHaveSubmitted
                    ? Unknown(session.Status.Snapshot.JobId, "NATIVE_PACKAGE_SUBMISSION_UNCERTAIN")
                    : new PrintSubmissionResult(false, null, SubmissionFailureKind.RetryableNotAccepted,
                        "NATIVE_PACKAGE_PREPARE_FAILED", PrintSplitter.Domain.Localization.SR.Get("WinPrint.Native.PrepareFailed")));
                if (session is not null && session.MayHaveSubmitted)
                {
                    compensated = true;
                    try { session.CancelOwnedTarget(); }
                    catch (Exception)
                    {
                        // Cancellation is best effort; the terminal wait that follows still applies.
                    }
                    session.Status.TerminalAvailable.GetAwaiter().GetResult();
                }
            }
            finally
            {
                var released = false;
                // released becomes true only if Dispose returns normally, and both the evidence
                // and the lifetime task report it.
                try { session?.Dispose(); released = true; }
                catch (Exception)
                {
                }
                var observed = session?.Status.Snapshot;
                try
                {
                    // Exceptions from the evidence callback are swallowed so the lifetime task is
                    // always set.
                    completed?.Invoke(new NativeCompletionEvidence(
                        request.AttemptId, observed?.JobId, observed?.Completion ?? 0,
                        observed?.ErrorCode ?? 0, observed?.ProtocolFault ?? false,
                        apiSubmitted, compensated, released));
                }
                catch (Exception)
                {
                }
                if (released) lifetime.TrySetResult();
                else lifetime.TrySetException(new InvalidOperationException("NATIVE_PACKAGE_RELEASE_FAILED"));
            }
        });
        // COM objects are created in the multithreaded apartment, and as a background thread it
        // does not keep the process alive.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.IsBackground = true;
        thread.Name = "PrintSplitter.NativePackage";
        thread.Start();
        return new NativeSubmissionOperation(receipt.Task, lifetime.Task);
    }

    /// <summary>
    /// An uncertain result that keeps any job ID that was observed, or null.
    /// </summary>
    private static PrintSubmissionResult Unknown(int? id, string code)
        => new(false, id, SubmissionFailureKind.Uncertain, code, PrintSplitter.Domain.Localization.SR.Get("WinPrint.Native.UncertainResult"));
}
