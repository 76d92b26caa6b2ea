/*
 * The Windows XPS print API as NativePackageSession calls it: the XPS object model
 * (xpsobjectmodel.h, xpsobjectmodel_1.h) and the print document package target
 * (documenttarget.h), under this project's own names. Only the called methods are declared;
 * methods that stand before them in a vtable are declared as placeholders in the SDK's order so
 * that every slot lines up. INativePackageSession is the seam NativePackageSubmission drives.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace PrintSplitter.WindowsPrinting;

/// <summary>
/// Being IDisposable, a session frees its native resources through Dispose, which is a separate
/// call from WriteAndClose and from CancelOwnedTarget.
/// </summary>
internal interface INativePackageSession : IDisposable
{
    PrintPackageStatusSink Status { get; }
    bool MayHaveSubmitted { get; }
    void WriteAndClose();
    void CancelOwnedTarget();
}

internal static class NativePackageInterop
{
    // CLSID_XpsOMObjectFactory.
    internal static readonly Guid XpsFactoryClsid = new("E974D26D-3D9B-4D47-88CC-3872F2DC3585");
    // CLSID_PrintDocumentPackageTargetFactory.
    internal static readonly Guid FactoryClsid = new("348EF17D-6C81-4982-92B4-EE188A43867A");
    // ID_DOCUMENTPACKAGETARGET_MSXPS.
    internal static readonly Guid MsXpsTargetId = new("9CAE40A8-DED1-41C9-A9FD-D735EF33AEDA");
    // IID_IXpsDocumentPackageTarget.
    internal static readonly Guid XpsTargetIid = new("3B0B6D38-53AD-41DA-B212-D37637A6714E");

    /// <summary>
    /// The result is a raw stream pointer with no marshalling, so the caller owns one reference and
    /// must release it; IntPtr.Zero means the stream could not be created.
    /// </summary>
    [DllImport("shlwapi.dll", ExactSpelling = true)]
    internal static extern IntPtr SHCreateMemStream(byte[] init, uint size);
}

/// <summary>XPS_SIZE.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XpsNativeSize
{
    /// <summary>
    /// Sequential layout keeps the two 4-byte floats in native XPS_SIZE order, in XPS units of 1/96
    /// inch.
    /// </summary>
    public float Width;
    public float Height;
}

/// <summary>PrintDocumentPackageStatus; Completion is a PrintDocumentPackageCompletion value.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct PrintPackageStatus
{
    /// <summary>
    /// The field order and widths must match the native struct exactly, because the print target
    /// writes through a pointer to it.
    /// </summary>
    public uint JobId;
    public int CurrentDocument;
    public int CurrentPage;
    public int CurrentPageTotal;
    /// <summary>
    /// Holds the raw PrintDocumentPackageCompletion number, which NativeCompletionEvidence copies
    /// as an int.
    /// </summary>
    public int Completion;
    public int PackageStatus;
}

/// <summary>IXpsOMObjectFactory.</summary>
[ComImport, Guid("F9B2A685-A50D-4FC2-B764-B56E093EA0CA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPackageFactory
{
    /// <summary>
    /// A placeholder whose only job is to hold the first vtable slot; removing or moving it would
    /// shift CreatePackageFromFile into the wrong slot.
    /// </summary>
    void CreatePackage();
    /// <summary>
    /// The default PreserveSig false turns a failing HRESULT into an exception and returns the
    /// native out parameter as the result.
    /// </summary>
    IXpsPackage CreatePackageFromFile([MarshalAs(UnmanagedType.LPWStr)] string filename, [MarshalAs(UnmanagedType.Bool)] bool reuseObjects);
}

/// <summary>IXpsOMPackage.</summary>
[ComImport, Guid("18C3DF65-81E1-4674-91DC-FC452F5A416F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPackage
{
    /// <summary>
    /// Declared alone because it is the interface's first method, so no placeholders are needed
    /// before it.
    /// </summary>
    IXpsSequence GetDocumentSequence();
}

/// <summary>IXpsOMDocumentSequence, which begins with the IXpsOMPart methods.</summary>
[ComImport, Guid("56492EB4-D8D5-425E-8256-4C2B64AD0264"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsSequence
{
    /// <summary>
    /// These three methods fill the slots of the IXpsOMPart methods, so GetDocuments lands in the
    /// fourth slot.
    /// </summary>
    IXpsPartUri GetPartName();
    void SetPartName();
    void GetOwner();
    IXpsDocuments GetDocuments();
}

/// <summary>IXpsOMDocumentCollection.</summary>
[ComImport, Guid("D1C87F0D-E947-4754-8A25-971478F7E83E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsDocuments
{
    uint GetCount();
    /// <summary>
    /// Indexes run from 0 to GetCount minus 1.
    /// </summary>
    IXpsDocument GetAt(uint index);
}

/// <summary>IXpsOMDocument, which begins with the IXpsOMPart methods.</summary>
[ComImport, Guid("2C2C94CB-AC5F-4254-8EE9-23948309D9F0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsDocument
{
    IXpsPartUri GetPartName();
    void SetPartName();
    void GetOwner();
    IXpsPageReferences GetPageReferences();
}

/// <summary>IXpsOMPageReferenceCollection.</summary>
[ComImport, Guid("CA16BA4D-E7B9-45C5-958B-F98022473745"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPageReferences
{
    uint GetCount();
    /// <summary>
    /// The IUnknown result is cast to IXpsPageReference by the caller, and that cast performs the
    /// QueryInterface.
    /// </summary>
    [return: MarshalAs(UnmanagedType.IUnknown)] object GetAt(uint index);
}

/// <summary>IXpsOMPageReference.</summary>
[ComImport, Guid("ED360180-6F92-4998-890D-2F208531A0A0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPageReference
{
    void GetOwner();
    /// <summary>
    /// The returned page is passed on as an IXpsPageHandle, which needs no members of its own.
    /// </summary>
    [return: MarshalAs(UnmanagedType.IUnknown)] object GetPage();
    void SetPage();
    void DiscardPage();
    void IsPageLoaded();
    /// <summary>
    /// With PreserveSig false, the native out XPS_SIZE comes back as the return value.
    /// </summary>
    XpsNativeSize GetAdvisoryPageDimensions();
}

/// <summary>IXpsOMPage, used only as a handle passed back to the package writer.</summary>
[ComImport, Guid("D3E18888-F120-4FEE-8C68-35296EEA91D4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPageHandle
{
}

/// <summary>IOpcPartUri, used only as a handle passed back to the package writer.</summary>
[ComImport, Guid("7D3BABE7-88B2-46BA-85CB-4203CB016C87"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPartUri
{
}

/// <summary>IXpsOMPackageWriter.</summary>
[ComImport, Guid("4E2AA182-A443-42C6-B41B-4F8E9DE73FF9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPackageWriter
{
    /// <summary>
    /// Passing null for the optional parts leaves them out of the started document.
    /// </summary>
    void StartNewDocument(IXpsPartUri documentPartName,
        [MarshalAs(UnmanagedType.IUnknown)] object? documentPrintTicket,
        [MarshalAs(UnmanagedType.IUnknown)] object? documentStructure,
        [MarshalAs(UnmanagedType.IUnknown)] object? signatureBlockResources,
        [MarshalAs(UnmanagedType.IUnknown)] object? restrictedFonts);
    /// <summary>
    /// The ref parameter passes a pointer to the size, which is what the native method expects.
    /// </summary>
    void AddPage(IXpsPageHandle page, ref XpsNativeSize advisoryPageDimensions,
        [MarshalAs(UnmanagedType.IUnknown)] object? discardableResourceParts,
        [MarshalAs(UnmanagedType.IUnknown)] object? storyFragments,
        [MarshalAs(UnmanagedType.IUnknown)] object? pagePrintTicket,
        [MarshalAs(UnmanagedType.IUnknown)] object? pageThumbnail);
    /// <summary>
    /// A placeholder that keeps Close in its correct vtable slot.
    /// </summary>
    void AddResource();
    void Close();
}

/// <summary>IXpsDocumentPackageTarget.</summary>
[ComImport, Guid("3B0B6D38-53AD-41DA-B212-D37637A6714E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXpsPackageTarget
{
    /// <summary>
    /// The nullable second argument lets the caller omit a discard control part.
    /// </summary>
    IXpsPackageWriter GetXpsOMPackageWriter(IXpsPartUri documentSequencePartName, IXpsPartUri? discardControlPartName);
    IXpsPackageFactory GetXpsOMFactory();
}

/// <summary>IPrintDocumentPackageTargetFactory.</summary>
[ComImport, Guid("D2959BF7-B31B-4A3D-9600-712EB1335BA4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPrintPackageTargetFactory
{
    /// <summary>
    /// Only the job output stream is nullable; the print ticket stream must be supplied, and the
    /// target comes back as a bare IUnknown for later querying.
    /// </summary>
    void CreateDocumentPackageTargetForPrintJob(
        [MarshalAs(UnmanagedType.LPWStr)] string printerName,
        [MarshalAs(UnmanagedType.LPWStr)] string jobName,
        IStream? jobOutputStream,
        IStream jobPrintTicketStream,
        [MarshalAs(UnmanagedType.IUnknown)] out object docPackageTarget);
}

/// <summary>IPrintDocumentPackageTarget.</summary>
[ComImport, Guid("1B8EFEC4-3019-4C27-964E-367202156906"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPrintPackageTarget
{
    void GetPackageTargetTypes();
    /// <summary>
    /// Both GUIDs go by reference because native REFGUID and REFIID are pointers; callers pass
    /// MsXpsTargetId and XpsTargetIid.
    /// </summary>
    void GetPackageTarget(ref Guid guidTargetType, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvTarget);
    void Cancel();
}

/// <summary>IPrintDocumentPackageStatusEvent, a dual interface the print target calls back on.</summary>
[ComImport, Guid("ED90C8AD-5C34-4D05-A1EC-0E8A9B3AD7AF"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IPrintPackageStatusEvent
{
    /// <summary>
    /// DispId 1 matches the dual interface's dispatch id, so updates that arrive through IDispatch
    /// reach this method; the struct is passed by reference.
    /// </summary>
    [DispId(1)]
    void PackageStatusUpdated(ref PrintPackageStatus status);
}
