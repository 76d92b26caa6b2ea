/*
 * Authenticates a signed release descriptor, then confirms that the installed folder holds exactly
 * the files it lists, with matching sizes and SHA-256 hashes. AcquireAsync checks that the root is
 * fully qualified and has no reparse points. It then opens every listed file read-only with
 * FileShare.Read, so no other process can open them for writing while the lease keeps the handles.
 * The file-set scan runs before and after each round of hashing, which catches files added during
 * the hash. ReadCurrentMappingAsync re-hashes through the held handles, and Dispose closes them; a
 * semaphore keeps those two from overlapping.
 */
using System.Security.Cryptography;
using PrintSplitter.Application;
using PrintSplitter.Domain;

namespace PrintSplitter.Infrastructure;

public sealed class InstalledReleaseContentLease : IDisposable, IFieldTestInstalledReleaseSource
{
    private readonly string _root;
    private readonly InstalledReleaseDescriptor _descriptor;
    /// <summary>
    /// Kept in the same order as the descriptor's Files, which ReadCurrentMappingAsync relies on to
    /// pair each stream with its expected entry.
    /// </summary>
    private readonly List<FileStream> _handles;
    private bool _disposed;
    /// <summary>
    /// Admits one caller at a time, shared by ReadCurrentMappingAsync and Dispose.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private InstalledReleaseContentLease(string root, InstalledReleaseDescriptor descriptor, List<FileStream> handles)
    {
        _root = root;
        _descriptor = descriptor;
        _handles = handles;
    }


public static async Task<InstalledReleaseContentLease> AcquireAsync(string root,byte[] payload,byte[] signature,IReadOnlyDictionary<string,string> trustedKeys,string runningVersion,string publisherThumbprint,CancellationToken ct=default)
{
// Authentication runs before any filesystem access, so a bad payload or signature fails without
// opening a file.
var descriptor=InstalledReleaseDescriptorContract.Authenticate(payload,signature,trustedKeys,runningVersion,publisherThumbprint);
if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("INSTALLED_RELEASE_WINDOWS_HANDLES_REQUIRED");
var handles=new List<FileStream>();
try{
 // Reject a root that is not already fully qualified and any reparse point along its path.
 if(!Path.IsPathFullyQualified(root)||Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)!=root.TrimEnd(Path.DirectorySeparatorChar))throw Invalid();
 root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
 // Walks from the root up through each parent to the volume root.
 for(DirectoryInfo? p=new(root);p is not null;p=p.Parent)if((p.Attributes&FileAttributes.ReparsePoint)!=0)throw Invalid();
 var lease=new InstalledReleaseContentLease(root,descriptor,handles);
 lease.CheckFileSet();
 // Each stream joins handles before it is checked, so the catch closes it too. ToHexString yields
 // uppercase hex, so a listed hash compares equal only in uppercase.
 foreach(var file in descriptor.Files){ct.ThrowIfCancellationRequested();var stream=new FileStream(Path.Combine(root,file.RelativePath.Replace('/',Path.DirectorySeparatorChar)),FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);handles.Add(stream);if(stream.Length!=file.Bytes||Convert.ToHexString(await SHA256.HashDataAsync(stream,ct))!=file.Sha256)throw Invalid();}
 lease.CheckFileSet();return lease;
}
catch{foreach(var s in handles)s.Dispose();throw;}
}
    private void CheckFileSet()
    {
        // Any reparse point, unexpected file or traversal exception fails the check.
        var seen = new List<string>();
        var pending = new Stack<string>();
        pending.Push(_root);
        int entries = 0;
        while (pending.Count > 0)
        {
            // Counts directories popped, not files, so more than 1024 directories fail the scan.
            if (++entries > 1024)
                throw Invalid();
            string dir = pending.Pop();
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                throw Invalid();
            foreach (string p in Directory.EnumerateFileSystemEntries(dir))
            {
                var attr = File.GetAttributes(p);
                if ((attr & FileAttributes.ReparsePoint) != 0)
                    throw Invalid();
                if ((attr & FileAttributes.Directory) != 0)
                {
                    pending.Push(p);
                    continue;
                }
                var rel = Path.GetRelativePath(_root, p).Replace(Path.DirectorySeparatorChar, '/');
                // The manifest and its signature sit beside the release files but are not among
                // the files they list.
                if (rel == "PrintSplitter.release.json" || rel == "PrintSplitter.release.sig")
                    continue;
                if (!InstalledReleaseDescriptorContract.SafeRelativePath(rel) || seen.Count >= 1024)
                    throw Invalid();
                seen.Add(rel);
            }
        }
        // The descriptor's Files must already be in ordinal order, because the sorted list is
        // compared element by element against them.
        if (!seen.OrderBy(p => p, StringComparer.Ordinal).SequenceEqual(_descriptor.Files.Select(f => f.RelativePath), StringComparer.Ordinal))
            throw Invalid();
    }

public async Task<FieldTestInstalledRelease> ReadCurrentMappingAsync(CancellationToken ct=default)
{
 await _gate.WaitAsync(ct);
 try{
 if(_disposed)throw new ObjectDisposedException(nameof(InstalledReleaseContentLease));
 CheckFileSet();
 // Position is reset because the previous hash left each stream at its end.
 for(int i=0;i<_handles.Count;i++){var stream=_handles[i];var expected=_descriptor.Files[i];stream.Position=0;if(stream.Length!=expected.Bytes||Convert.ToHexString(await SHA256.HashDataAsync(stream,ct))!=expected.Sha256)throw Invalid();}
 CheckFileSet();
 var artifact=_descriptor.Artifact;return new(artifact.ReleaseId,artifact.CandidateId,artifact.Version,artifact.ArtifactSha256);
 }finally{_gate.Release();}
}
public void Dispose()
{
    // Serialize with ReadCurrentMappingAsync so a held caller cannot
    // ReadAsync/Seek/Hash on a stream this Dispose has already released.
    _gate.Wait();
    try
    {
        // A second Dispose returns without touching the already released streams.
        if (_disposed)
            return;
        _disposed = true;
        foreach (var s in _handles)
            s.Dispose();
    }
    finally
    {
        _gate.Release();
    }
}
    private static DomainValidationException Invalid() =>
        new("INSTALLED_RELEASE_CONTENT_INVALID");
}
