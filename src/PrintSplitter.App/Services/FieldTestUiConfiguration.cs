/*
 * What the field-test UI runs with once an installed release has been authenticated: the lease
 * that holds the release files open, the installed release it maps to, the plan source, the
 * result transport and the disclosure of the service results go to. Disposing it releases the
 * release files.
 */
using PrintSplitter.Application;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.App.Services;

/// <summary>The disclosed results service: consent version, origin and the arrangement text shown to the user.</summary>
public sealed record FieldTestServiceDisclosure(string ConsentVersion, Uri ServiceOrigin, string ServiceArrangement)
{
    /// <summary>Refuses a disclosure that names no approved origin, another origin, or blank or over-long texts.</summary>
    public void Validate(Uri? approvedServiceOrigin)
    {
        if (approvedServiceOrigin is null || ServiceOrigin != approvedServiceOrigin
            || string.IsNullOrWhiteSpace(ConsentVersion) || ConsentVersion.Length > 80
            || string.IsNullOrWhiteSpace(ServiceArrangement))
            throw new InvalidOperationException("FIELD_TEST_SERVICE_DISCLOSURE_INVALID");
    }
}

public sealed class FieldTestUiConfiguration : IDisposable
{
    private readonly InstalledReleaseContentLease _lease;

    private FieldTestUiConfiguration(InstalledReleaseContentLease lease, FieldTestInstalledRelease installed,
        IFieldTestPlanSource plans, IFieldTestResultTransport results, FieldTestServiceDisclosure? serviceDisclosure)
    {
        _lease = lease;
        Installed = installed;
        Plans = plans;
        Results = results;
        ServiceDisclosure = serviceDisclosure;
    }

    public FieldTestInstalledRelease Installed { get; }
    public IFieldTestPlanSource Plans { get; }
    public IFieldTestResultTransport Results { get; }
    public FieldTestServiceDisclosure? ServiceDisclosure { get; }
    public IFieldTestInstalledReleaseSource ContentLease => _lease;

    /// <summary>Re-hashes the held release files and returns the release they map to now.</summary>
    public Task<FieldTestInstalledRelease> ReadInstalledAsync(CancellationToken ct = default) => _lease.ReadCurrentMappingAsync(ct);

    /// <summary>
    /// Authenticates the signed descriptor, takes the lease on the files it lists and reads the
    /// release they map to; the lease is released again if that read fails.
    /// </summary>
    public static async Task<FieldTestUiConfiguration> FromSignedDescriptorAsync(string installRoot, byte[] payload, byte[] signature,
        IReadOnlyDictionary<string, string> approvedKeys, string runningVersion, string publisher,
        IFieldTestPlanSource plans, IFieldTestResultTransport results, CancellationToken ct = default,
        FieldTestServiceDisclosure? serviceDisclosure = null)
    {
        var lease = await InstalledReleaseContentLease.AcquireAsync(installRoot, payload, signature, approvedKeys, runningVersion, publisher, ct);
        try
        {
            return new(lease, await lease.ReadCurrentMappingAsync(ct), plans, results, serviceDisclosure);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    public void Dispose() => _lease.Dispose();
}
