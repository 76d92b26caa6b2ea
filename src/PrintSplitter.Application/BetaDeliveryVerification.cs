/*
 * Immutable records pairing a signed lease with its claims, the service's client policy, and an
 * installed release's file list.
 */
using PrintSplitter.Domain;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization.Metadata;

namespace PrintSplitter.Application;

public sealed record ActivationExchange(
    SignedBetaLease Lease,
    BetaLeaseClaims Claims);

/// <summary>
/// Omitted trailing arguments leave every feature flag false and the trial consent version empty.
/// </summary>
public sealed record ActivationClientPolicy(
    int ProtocolVersion,
    bool EnrollmentOpen,
    string ClientVersion,
    string ConsentVersion,
    string MinimumClientVersion,
    bool FeedbackAvailable = false,
    bool FollowupAvailable = false,
    bool DiagnosticVerificationAvailable = false,
    bool ExternalTrialAvailable = false,
    string TrialConsentVersion = "");

public sealed record InstalledReleaseFile(
    string RelativePath,
    long Bytes,
    string Sha256);

/// <summary>
/// Record equality compares Files by reference, so two descriptors holding equal files in different
/// lists are unequal.
/// </summary>
public sealed record InstalledReleaseDescriptor(
    int Schema,
    string Purpose,
    string KeyId,
    PublicationArtifact Artifact,
    string PublisherThumbprint,
    IReadOnlyList<InstalledReleaseFile> Files);
