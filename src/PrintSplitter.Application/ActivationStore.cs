/*
 * Declares consent-aware activation and the diagnostic pipeline ports. The trial client mirrors
 * the activation client but also carries a diagnostic consent flag with each redeem or renew. The
 * outbox holds DiagnosticEvent items that are read in groups with PeekAsync and settled one at a
 * time by event id through AcknowledgeAsync or FailedAsync. The uploader reports the result of
 * each flush as an int.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PrintSplitter.Application;

public interface ITrialActivationClient
{
    Task<ActivationExchange> RedeemWithConsentAsync(IDeviceIdentity identity, string invitationCode,
        bool diagnosticConsent, string consentVersion, string clientVersion, CancellationToken ct = default);
    Task<ActivationExchange> RenewWithConsentAsync(IDeviceIdentity identity, Guid grantId,
        bool diagnosticConsent, string consentVersion, string clientVersion, CancellationToken ct = default);
}

public interface IDiagnosticOutbox
{
    Task InitializeAsync(CancellationToken ct = default);
    Task EnableAsync(CancellationToken ct = default);
    Task DisableAndClearAsync(CancellationToken ct = default);
    Task<bool> EnqueueAsync(DiagnosticEvent item, CancellationToken ct = default);
    /// <summary>
    /// The limit defaults to 10, so a caller that passes no limit asks for ten items per read.
    /// </summary>
    Task<IReadOnlyList<DiagnosticOutboxItem>> PeekAsync(int limit = 10, CancellationToken ct = default);
    Task AcknowledgeAsync(Guid eventId, CancellationToken ct = default);
    Task FailedAsync(Guid eventId, CancellationToken ct = default);
    Task<DiagnosticOutboxStats> StatsAsync(CancellationToken ct = default);
}

public interface IDiagnosticUploader
{
    Task<int> FlushOnceAsync(CancellationToken ct = default);
    Task WithdrawAsync(CancellationToken ct = default);
}
