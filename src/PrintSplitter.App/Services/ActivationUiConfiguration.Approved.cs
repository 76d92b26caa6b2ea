/*
 * Builds the activation settings from fixed approved values: an HTTPS activation client for the
 * service endpoint, the licence public keys, the disclosure version with the consent text it labels
 * and the update signer thumbprint.
 */
using PrintSplitter.Infrastructure;

namespace PrintSplitter.App.Services;

public sealed partial record ActivationUiConfiguration
{
    public static ActivationUiConfiguration FromApprovedValues(Uri serviceEndpoint,
        IReadOnlyDictionary<string, string> publicKeys, string disclosureVersion, string updateSignerThumbprint)
        => new(new HttpActivationClient(serviceEndpoint, publicKeys), publicKeys, disclosureVersion, Disclosure,
            UpdateSignerThumbprint: updateSignerThumbprint);
}
