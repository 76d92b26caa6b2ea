/*
 * Takes an exclusive handle on .instance.lock, so a second lease on the same directory fails until
 * this one is disposed.
 */
namespace PrintSplitter.Infrastructure;

/// <summary>
/// Exclusive process lease for one print store directory. The OS releases the lease
/// with the process.
/// </summary>
public sealed class SingleInstanceLease : IDisposable
{
    private readonly FileStream _stream;

    public SingleInstanceLease(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        OfflineRecoveryGuard.EnsureNormalStartupAllowed(dataRoot);
        _stream = new FileStream(
            Path.Combine(dataRoot, ".instance.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        try
        {
            // Checked again once the lock is held; on failure the handle is closed, which releases
            // the lock.
            OfflineRecoveryGuard.EnsureNormalStartupAllowed(dataRoot);
        }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    public void Dispose() => _stream.Dispose();
}
