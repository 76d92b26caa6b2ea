/*
 * Port for a disposable device key that exports its public key and signs proof challenges.
 */
using PrintSplitter.Domain;

namespace PrintSplitter.Application;

public interface IDeviceIdentity : IDisposable
{
    string DeviceKeyHash { get; }

    byte[] ExportPublicKey();

    byte[] SignProof(byte[] canonicalChallenge);

    bool IsMachineBound => false;
}
