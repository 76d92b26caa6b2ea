/*
 * Two transports for controlled updates, both under a device identity, grant and installed
 * version: one queries the update catalogue, and the other downloads a chosen
 * ControlledUpdateOffer as a Stream.
 */

namespace PrintSplitter.Application;

public interface IControlledUpdateCatalogTransport
{
    Task<UpdateCatalogResponse> QueryUpdateCatalogAsync(IDeviceIdentity identity, Guid grantId, string installedVersion, CancellationToken ct = default);
}

public interface IControlledUpdateDownloadTransport
{
    /// <summary>
    /// The caller receives the Stream and owns it, so the caller disposes it once the download has
    /// been read.
    /// </summary>
    Task<Stream> DownloadUpdateAsync(IDeviceIdentity identity, Guid grantId, string installedVersion, ControlledUpdateOffer offer, CancellationToken ct = default);
}
