/*
 * Pairs a submission's receipt task with a separate lifetime task.
 */
using PrintSplitter.Application;

namespace PrintSplitter.WindowsPrinting;

internal sealed record NativeSubmissionOperation(
    Task<PrintSubmissionResult> Receipt,
    Task Lifetime);
