/*
 * Messages for a two-step web sign-in: a start request, bound to a grant and consent version with
 * a proof, returns an expiring handoff code, which is then exchanged for a session token.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrintSplitter.Application;

public sealed record WebSessionStartBinding(Guid GrantId, string ConsentVersion);
public sealed record WebSessionStartRequest(WebSessionStartBinding Binding, ActivationProofRequest Proof);
public sealed record WebSessionStartResponse(
    int SchemaVersion, string HandoffCode, DateTimeOffset ExpiresAtUtc);
public sealed record WebSessionExchangeRequest(string HandoffCode);
public sealed record WebSessionExchangeResult(
    int SchemaVersion, string SessionToken, DateTimeOffset ExpiresAtUtc);
