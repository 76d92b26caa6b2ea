/*
 * Two Office worker failures share IOfficeCleanupUnconfirmed and report the same cleanup code. One
 * is an IOException with a caller-given code; the other is a cancellation carrying its token and a
 * fixed code.
 */
#pragma warning disable CA1032
#pragma warning disable CA1064

namespace PrintSplitter.Application;

public sealed class OfficeCleanupException(string message, string errorCode, Exception? inner = null)
    : IOException(message, inner), IOfficeCleanupUnconfirmed
{
    public string ErrorCode { get; } = errorCode;
    public string CleanupErrorCode => "OFFICE_CLEANUP_UNCONFIRMED";
}

public sealed class OfficeCleanupCanceledException(string message, CancellationToken token, Exception? inner = null)
    : OperationCanceledException(message, inner, token), IOfficeCleanupUnconfirmed
{
    public string ErrorCode => "OFFICE_WORKER_CANCELLED";
    public string CleanupErrorCode => "OFFICE_CLEANUP_UNCONFIRMED";
}
