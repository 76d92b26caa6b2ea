/*
 * Defines diagnostic error and connection categories and three ports. One turns an exception into
 * a DiagnosticEvent, one uploads a batch of events under a grant and consent version, and one
 * applies the returned receipt to the list of event ids that was expected.
 */

namespace PrintSplitter.Application;

/// <summary>
/// Unexpected is member zero, so an unset DiagnosticErrorCode field reads as Unexpected.
/// </summary>
public enum DiagnosticErrorCode
{
    Unexpected,
    SourceVerificationFailed,
    OfficeConversionFailed,
    SpoolerUnavailable,
    SubmissionUncertain,
    LicenseUnavailable,
    StorageUnavailable
    ,
    ConnectivityVerification
}

public enum DiagnosticConnectionKind
{
    Unknown,
    Usb,
    Network,
    Shared,
    Virtual
}

public interface IDiagnosticSanitizer
{
    DiagnosticEvent Capture(Exception exception, DiagnosticErrorCode code, DiagnosticContext context);
}

public interface IDiagnosticTransport
{
    Task<DiagnosticBatchReceipt> UploadAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, IReadOnlyList<DiagnosticEvent> events, CancellationToken ct = default);
}

public interface IDiagnosticReceiptOutbox
{
    Task AcknowledgeBatchAsync(IReadOnlyList<Guid> expected, DiagnosticBatchReceipt receipt, CancellationToken ct = default);
    Task<IReadOnlyList<DiagnosticAcknowledgment>> ReadAcknowledgmentsAsync(CancellationToken ct = default);
}
