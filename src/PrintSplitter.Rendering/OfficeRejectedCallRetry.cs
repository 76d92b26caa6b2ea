/*
 * Repeats an office automation call while it fails with the call-rejected COM error, pausing 100
 * ms between tries. It runs checkStop before each try and before each pause, so a stop request can
 * end the loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrintSplitter.Rendering;

internal static class OfficeRejectedCallRetry
{
    private const int CallRejected = unchecked((int)0x80010001);
    private const int MaxRetries = 20;
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(100);

    internal static T Run<T>(
        Func<T> call,
        Action checkStop,
        Action<TimeSpan>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(checkStop);
        delay ??= static duration => Thread.Sleep(duration);
        // There is one first try plus up to 20 retries; the 21st rejection fails the filter and
        // propagates. Other exceptions are never caught.
        for (var retries = 0; ; retries++)
        {
            checkStop();
            try { return call(); }
            catch (COMException exception)
            when (exception.HResult == CallRejected && retries < MaxRetries)
            {
                checkStop();
                delay(Pause);
            }
        }
    }

    internal static void Run(
        Action call,
        Action checkStop,
        Action<TimeSpan>? delay = null) =>
        Run<object?>(() =>
        {
            call();
            return null;
        }, checkStop, delay);
}
