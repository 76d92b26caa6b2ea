/*
 * Decides whether a physical XPS job may start: ReadCurrent reads the interactive flag and the
 * session ID, and Check turns them into a retryable failure or null.
 */
using System;
using System.Diagnostics;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.WindowsPrinting;

/// <summary>XPS physical jobs require an interactive user session.</summary>
internal static class PhysicalPrintSession
{
    internal static (bool Interactive, int SessionId) ReadCurrent()
    {
        using var process = Process.GetCurrentProcess();
        return (Environment.UserInteractive, process.SessionId);
    }

    /// <summary>
    /// Null means allowed; session 0 is the non-interactive services session, so (true, 0) fails
    /// while (true, 2) passes.
    /// </summary>
    internal static PrintSubmissionResult? Check(bool userInteractive, int sessionId)
        => !userInteractive || sessionId <= 0
            ? new PrintSubmissionResult(false, null, SubmissionFailureKind.RetryableNotAccepted,
                "INTERACTIVE_PRINT_SESSION_REQUIRED",
                PrintSplitter.Domain.Localization.SR.Get("WinPrint.Session.InteractiveRequired"))
            : null;
}
