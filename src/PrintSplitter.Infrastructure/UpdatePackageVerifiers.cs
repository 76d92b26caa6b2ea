/*
 * Checks that a staged update file carries a valid, timestamped Authenticode signature whose leaf
 * certificate matches an expected SHA-1 thumbprint, returning the package hash, the matched
 * thumbprint and a timestamp flag. VerifyAsync validates the thumbprint text and calls
 * package.RevalidateContentAsync both before and after the native check. VerifyNative does the
 * Windows work: it pins the package's file handle, passes the path and handle to WinVerifyTrust,
 * walks the provider data to the primary signer, its timestamp counter-signer and its leaf
 * certificate, and always issues the close action and frees unmanaged memory in nested finally
 * blocks. Every rejection uses the same message code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using PrintSplitter.Domain;
namespace PrintSplitter.Infrastructure;
/// <summary>
/// As produced by VerifyAsync, TimestampVerified is always true, because a missing or invalid
/// timestamp counter-signer throws instead of returning.
/// </summary>
public sealed record UpdatePublisherVerification(string ArtifactSha256, string SignerThumbprint, bool TimestampVerified);
public static class WindowsUpdatePublisherVerifier
{
    private const uint WtdUiNone=2,WtdRevokeWholeChain=1,WtdChoiceFile=1,WtdStateActionVerify=1,WtdStateActionClose=2;
    private const uint WtdRevocationCheckChainExcludeRoot=0x80,WtdCacheOnlyUrlRetrieval=0x1000,WtdDisableMd2Md4=0x2000,WtdUiContextInstall=1;
    /// <summary>
    /// MaxTimestampSigners bounds the primary signer's counter-signer count to 1..16,
    /// TimestampSigner is a bit tested in a signer's Type, and MaxCertificateBytes caps the encoded
    /// leaf certificate at 64 KiB before it is copied.
    /// </summary>
    private const uint MaxTimestampSigners=16,TimestampSigner=16,MaxCertificateBytes=65536;
    public static async Task<UpdatePublisherVerification> VerifyAsync(StagedUpdatePackage package,string expectedSignerThumbprint,CancellationToken ct=default)
    {
        ArgumentNullException.ThrowIfNull(package);
        // A SHA-1 thumbprint is 20 bytes, so exactly 40 hex digits in either case are accepted;
        // for example, a 42-character or non-hex value is rejected before any file work.
        if(expectedSignerThumbprint is null||expectedSignerThumbprint.Length!=40||expectedSignerThumbprint.Any(static c=>!Uri.IsHexDigit(c)))throw Invalid();
        ct.ThrowIfCancellationRequested();await package.RevalidateContentAsync(ct);
        // The platform check follows the first revalidation, so on other systems a content
        // revalidation failure surfaces before PlatformNotSupportedException.
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("UPDATE_SIGNATURE_WINDOWS_REQUIRED");
        string signer=VerifyNative(package,expectedSignerThumbprint.ToUpperInvariant());
        ct.ThrowIfCancellationRequested();await package.RevalidateContentAsync(ct);
        // The signer returned is the uppercase hex thumbprint computed from the certificate.
        return new(package.Offer.ArtifactSha256,signer,true);
    }
    private static string VerifyNative(StagedUpdatePackage package,string expected)
    {
        // addedRef and the two pointers record what has been acquired, so the finally block
        // releases only those things.
        SafeFileHandle handle=package.Handle;bool addedRef=false;IntPtr path=IntPtr.Zero,fileStruct=IntPtr.Zero;
        Guid action=new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");TrustData data=new()
        {Size=(uint)Marshal.SizeOf<TrustData>(),UiChoice=WtdUiNone,RevocationChecks=WtdRevokeWholeChain,UnionChoice=WtdChoiceFile,StateAction=WtdStateActionVerify,ProviderFlags=WtdRevocationCheckChainExcludeRoot|WtdCacheOnlyUrlRetrieval|WtdDisableMd2Md4,UiContext=WtdUiContextInstall};
        bool verifyCalled=false;
        try
        {
            // The extra reference keeps the SafeFileHandle from being closed while its raw value
            // sits in TrustFile.
            handle.DangerousAddRef(ref addedRef);path=Marshal.StringToCoTaskMemUni(package.FilePath);
            TrustFile file=new(){Size=(uint)Marshal.SizeOf<TrustFile>(),Path=path,Handle=handle.DangerousGetHandle()};
            fileStruct=Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());Marshal.StructureToPtr(file,fileStruct,false);data.File=fileStruct;
            // verifyCalled is set before the call, so the close action runs whenever the verify
            // action may have created state.
            verifyCalled=true;int result=WinVerifyTrust(new IntPtr(-1),ref action,ref data);
            // A non-zero status is the only failure that carries detail, stored as an unsigned
            // code in Data under WinVerifyTrustStatus.
            if(result!=0)throw WithData(Invalid(),"WinVerifyTrustStatus",unchecked((uint)result));
            IntPtr provider=WTHelperProvDataFromStateData(data.State);if(provider==IntPtr.Zero)throw Invalid();
            // Signer index 0 with counter set to false selects the primary signer, not a
            // counter-signer.
            IntPtr signerPointer=WTHelperGetProvSignerFromChain(provider,0,false,0);ProviderSigner first=ReadSigner(signerPointer);
            if(first.Error!=0||first.Certificates==0||first.CounterSigners is<1 or>MaxTimestampSigners)throw Invalid();
            // Index 0 with counter set to true selects the first counter-signer, which must have
            // the TimestampSigner bit in Type.
            ProviderSigner timestamp=ReadSigner(WTHelperGetProvSignerFromChain(provider,0,true,0));
            if(timestamp.Error!=0||timestamp.Certificates==0||(timestamp.Type&TimestampSigner)==0)throw Invalid();
            // Certificate index 0 in the primary signer's chain is the leaf, the certificate whose
            // thumbprint is compared.
            IntPtr certPointer=WTHelperGetProvCertFromChain(signerPointer,0);if(certPointer==IntPtr.Zero)throw Invalid();
            ProviderCertificatePrefix prefix=Marshal.PtrToStructure<ProviderCertificatePrefix>(certPointer);
            // Size is checked so the native block is at least as large as the fields read from it.
            if(prefix.Size<(uint)Marshal.SizeOf<ProviderCertificatePrefix>()||prefix.Certificate==IntPtr.Zero)throw Invalid();
            CertificateContext context=Marshal.PtrToStructure<CertificateContext>(prefix.Certificate);
            if(context.Encoded==IntPtr.Zero||context.EncodedBytes is<1 or>MaxCertificateBytes)throw Invalid();
            byte[] encoded=new byte[(int)context.EncodedBytes];Marshal.Copy(context.Encoded,encoded,0,encoded.Length);
            string actual=Convert.ToHexString(SHA1.HashData(encoded));
            // Both sides are 20 bytes after decoding, and the comparison takes the same time
            // wherever the bytes differ.
            if(!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actual),Convert.FromHexString(expected)))throw Invalid();
            return actual;
        }
        finally
        {
            // The nested finally frees the unmanaged memory and releases the handle even if the
            // close call throws, and only after WinVerifyTrust stops using them.
            try{if(verifyCalled){data.StateAction=WtdStateActionClose;WinVerifyTrust(new IntPtr(-1),ref action,ref data);}}
            finally
            {if(fileStruct!=IntPtr.Zero)Marshal.FreeHGlobal(fileStruct);if(path!=IntPtr.Zero)Marshal.FreeCoTaskMem(path);if(addedRef)handle.DangerousRelease();}
        }
    }
    /// <summary>
    /// Rejects a null pointer and any native struct whose declared Size is smaller than the managed
    /// layout about to be read.
    /// </summary>
    private static ProviderSigner ReadSigner(IntPtr pointer)
    {
        if(pointer==IntPtr.Zero)throw Invalid();
        ProviderSigner signer=Marshal.PtrToStructure<ProviderSigner>(pointer);
        if(signer.Size<(uint)Marshal.SizeOf<ProviderSigner>())throw Invalid();
        return signer;
    }
    private static DomainValidationException Invalid()=>new("UPDATE_PUBLISHER_SIGNATURE_INVALID");
    private static DomainValidationException WithData(DomainValidationException exception,string key,object value)
    {
        exception.Data[key]=value;
        return exception;
    }
    /// <summary>
    /// These sequential layouts must match the native field order exactly, because Marshal reads
    /// and writes them by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct TrustData
    {
        public uint Size;public IntPtr PolicyCallback;public IntPtr SipClient;public uint UiChoice,RevocationChecks,UnionChoice;public IntPtr File;
        public uint StateAction;public IntPtr State,UrlReference;public uint ProviderFlags,UiContext;public IntPtr SignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct TrustFile
    {
        public uint Size;public IntPtr Path,Handle,KnownSubject;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderSigner
    {
        public uint Size;public System.Runtime.InteropServices.ComTypes.FILETIME VerifyAsOf;public uint Certificates;
        public IntPtr Chain;public uint Type;public IntPtr Signer;public uint Error;public uint CounterSigners;
        public IntPtr Counters,ChainContext;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertificatePrefix
    {
        /// <summary>
        /// Only the first two fields of the native structure are mapped; the Size check at the call
        /// site guards this read.
        /// </summary>
        public uint Size;public IntPtr Certificate;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct CertificateContext
    {
        public uint Encoding;public IntPtr Encoded;public uint EncodedBytes;public IntPtr Info,Store;
    }
    /// <summary>
    /// The search path limits loading of wintrust.dll to the System32 directory.
    /// </summary>
    [DllImport("wintrust.dll",ExactSpelling=true),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
    [DllImport("wintrust.dll",ExactSpelling=true),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll",ExactSpelling=true),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider,uint signer,[MarshalAs(UnmanagedType.Bool)]bool counter,uint index);
    [DllImport("wintrust.dll",ExactSpelling=true),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer,uint index);
}
