/*
 * Declares the licence activation contracts: a purpose enum, a client that fetches policy and runs
 * redeem or renew exchanges, and a store that creates or loads the device identity those exchanges
 * take. Redeem starts from an invitation code, while renew starts from an existing grant id.
 */

namespace PrintSplitter.Application;

/// <summary>
/// Members are numbered from zero in declaration order, so Redeem is the default value, and
/// inserting a member in the middle shifts the number of every member after it.
/// </summary>
public enum ActivationPurpose
{
    Redeem,
    Renew,
    Diagnostics,
    UserFeedback,
    UserFeedbackLookup,
    UserFeedbackStatus,
    UserFeedbackFollowup,
    UserFeedbackFollowupHistory,
    UpdateCatalog,
    UpdateDownload,
    WebSessionStart,
    FieldTestResult,
    FieldTestPlan
}

public interface IActivationClient
{
    Task<ActivationClientPolicy> GetPolicyAsync(CancellationToken ct = default);
    Task<ActivationExchange> RedeemAsync(IDeviceIdentity identity, string invitationCode, string consentVersion, string clientVersion, CancellationToken ct = default);
    Task<ActivationExchange> RenewAsync(IDeviceIdentity identity, Guid grantId, string consentVersion, string clientVersion, CancellationToken ct = default);
}

public interface IDeviceIdentityStore
{
    Task<IDeviceIdentity> CreateAsync(CancellationToken cancellationToken = default);
    Task<IDeviceIdentity> LoadAsync(CancellationToken cancellationToken = default);
}
