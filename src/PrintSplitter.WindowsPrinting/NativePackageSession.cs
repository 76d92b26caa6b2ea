/*
 * Opens a generated XPS package and checks it. It must hold exactly one fixed document, with a
 * page count that matches the request and pages that all have positive, finite sizes.
 * WriteAndClose then creates a print job target with the audited ticket and writes the same pages
 * to it. Every COM object passes through Own, so Dispose releases all of them, including the
 * validation objects that are replaced during writing. PrintPackageStatusSink collects status
 * callbacks under a lock and exposes snapshots and two tasks, one for the first meaningful status
 * and one for a final completion.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices.ComTypes;
using PrintSplitter.Application;
using PrintSplitter.Domain.Localization;

namespace PrintSplitter.WindowsPrinting;

internal sealed class NativePackageSession : INativePackageSession
{
    private readonly PrintSubmissionRequest _request;
    /// <summary>
    /// Set just before the job target is created and never reset, so any later failure counts as
    /// uncertain rather than as a clean failure before submission.
    /// </summary>
    public bool MayHaveSubmitted { get; private set; }
    internal int PreparedPageCount { get; private set; }
    public PrintPackageStatusSink Status { get; } = new();
    private IXpsSequence? _sequence;
    private IXpsDocument? _document;
    private IXpsPageReferences? _pages;
    private IPrintPackageTarget? _target;
    private IConnectionPoint? _connection;
    /// <summary>
    /// _advised is set only after Advise succeeds, so Dispose calls Unadvise with _cookie only when
    /// a registration exists.
    /// </summary>
    private int _cookie;
    private bool _advised;
    // COM objects owned by this session; released in reverse order on dispose.
    private readonly System.Collections.Generic.List<object> _owned = [];
    /// <summary>
    /// The object is added to the list before the cast, so Dispose still releases it if the cast
    /// throws InvalidCastException.
    /// </summary>
    private T Own<T>(object value) where T : class
    {
        _owned.Add(value);
        return (T)value;
    }

    public NativePackageSession(PrintSubmissionRequest request)
    {
        _request = request;
        try
        {
            // Rejects the package if any entry name ends in .printticket, ignoring case, so the
            // only ticket applied is the audited one. The archive is closed before the XPS object
            // model opens the file.
            using (var archive = ZipFile.OpenRead(request.Document.Path))
                if (archive.Entries.Any(e => e.FullName.EndsWith(".printticket", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Embedded ticket not permitted");
            var factory = Own<IXpsPackageFactory>(Activator.CreateInstance(Type.GetTypeFromCLSID(NativePackageInterop.XpsFactoryClsid, true))!);
            var package = Own<IXpsPackage>(factory.CreatePackageFromFile(request.Document.Path, false));
            _sequence = Own<IXpsSequence>(package.GetDocumentSequence());
            var documents = Own<IXpsDocuments>(_sequence.GetDocuments());
            if (documents.GetCount() != 1) throw new InvalidDataException("Generated XPS must have one fixed document");
            _document = Own<IXpsDocument>(documents.GetAt(0));
            _pages = Own<IXpsPageReferences>(_document.GetPageReferences());
            // checked makes a count above int.MaxValue throw OverflowException, which the catch
            // turns into Dispose and rethrow.
            PreparedPageCount = checked((int)_pages.GetCount());
            // An empty package fails even when the request also says zero; for example, request 3
            // with 3 pages passes, and request 0 with 0 pages throws.
            if (PreparedPageCount != request.Document.PageCount || PreparedPageCount < 1) throw new InvalidDataException("Frozen page count mismatch");
            _ = Own<IXpsPartUri>(_sequence.GetPartName()); _ = Own<IXpsPartUri>(_document.GetPartName());
            for (uint i = 0; i < PreparedPageCount; i++)
            {
                var reference = (IXpsPageReference)_pages.GetAt(i);
                object? page = null;
                try
                {
                    page = reference.GetPage();
                    // Confirm the page exposes the page handle interface before checking its size.
                    _ = (IXpsPageHandle)page;
                    ValidateDimensions(reference.GetAdvisoryPageDimensions());
                    reference.DiscardPage();
                }
                finally { if (page != null && Marshal.IsComObject(page)) Marshal.ReleaseComObject(page); if (Marshal.IsComObject(reference)) Marshal.ReleaseComObject(reference); }
            }
        }
        catch
        {
            // Releases whatever was owned so far, because the caller never receives an instance
            // whose constructor threw.
            Dispose();
            throw;
        }
    }

    public void WriteAndClose()
    {
        if (!_request.PhysicalSubmissionAuthorized) throw new InvalidOperationException("Physical submission not authorized");
        var factory = Own<IPrintPackageTargetFactory>(Activator.CreateInstance(Type.GetTypeFromCLSID(NativePackageInterop.FactoryClsid, true))!);
        var ticketBytes = Encoding.UTF8.GetBytes(_request.ValidatedPrintTicketXml);
        // The UTF-8 ticket must be from 1 to 1,048,576 bytes; for example, a 2,000,000-byte ticket
        // throws before any job is created.
        if (ticketBytes.Length is <= 0 or > 1_048_576) throw new InvalidDataException("Audited ticket size invalid");
        var rawStream = NativePackageInterop.SHCreateMemStream(ticketBytes, (uint)ticketBytes.Length);
        if (rawStream == IntPtr.Zero) throw new OutOfMemoryException();
        IStream ticket;
        // The runtime wrapper takes its own reference, so the raw pointer's reference is released
        // in finally whether or not wrapping succeeds.
        try { ticket = Own<IStream>(Marshal.GetObjectForIUnknown(rawStream)); }
        finally { Marshal.Release(rawStream); }
        // Conservative irreversible boundary: the print job target may submit even if a later
        // step, cancellation or disposal fails.
        MayHaveSubmitted = true;
        factory.CreateDocumentPackageTargetForPrintJob(_request.PrinterId, _request.DocumentName, null, ticket, out var targetObject);
        _target = Own<IPrintPackageTarget>(targetObject);
        var eventGuid = typeof(IPrintPackageStatusEvent).GUID;
        var targetContainer = (IConnectionPointContainer)targetObject;
        targetContainer.FindConnectionPoint(ref eventGuid, out var connection);
        _connection = Own<IConnectionPoint>(connection ?? throw new InvalidOperationException("Native status connection unavailable"));
        _connection.Advise(Status, out _cookie);
        _advised = true;
        var msXps = NativePackageInterop.MsXpsTargetId;
        var xpsIid = NativePackageInterop.XpsTargetIid;
        _target.GetPackageTarget(ref msXps, ref xpsIid, out var xpsObject);
        var xpsTarget = Own<IXpsPackageTarget>(xpsObject);
        var xpsFactory = Own<IXpsPackageFactory>(xpsTarget.GetXpsOMFactory());
        // Reopens the file through the target's factory. The validation objects in _sequence,
        // _document and _pages are replaced but stay in the owned list until Dispose.
        var package = Own<IXpsPackage>(xpsFactory.CreatePackageFromFile(_request.Document.Path, false));
        _sequence = Own<IXpsSequence>(package.GetDocumentSequence());
        var documents = Own<IXpsDocuments>(_sequence.GetDocuments());
        if (documents.GetCount() != 1) throw new InvalidDataException("Native target document count mismatch");
        _document = Own<IXpsDocument>(documents.GetAt(0));
        _pages = Own<IXpsPageReferences>(_document.GetPageReferences());
        if (_pages.GetCount() != PreparedPageCount) throw new InvalidDataException("Native target page count mismatch");
        var sequenceName = Own<IXpsPartUri>(_sequence.GetPartName()); var documentName = Own<IXpsPartUri>(_document.GetPartName());
        var writer = Own<IXpsPackageWriter>(xpsTarget.GetXpsOMPackageWriter(sequenceName, null));
        writer.StartNewDocument(documentName, null, null, null, null);
        for (uint i = 0; i < PreparedPageCount; i++)
        {
            // The latest status is checked before each page. A completion, a negative error code
            // or a protocol fault stops writing with an exception, which callers treat as
            // uncertain because MayHaveSubmitted is already true.
            var snapshot = Status.Snapshot;
            if (snapshot.Completion != 0 || snapshot.ErrorCode < 0 || snapshot.ProtocolFault)
                throw new InvalidOperationException("Native package ended before all pages were written");
            var reference = (IXpsPageReference)_pages.GetAt(i);
            object? page = null;
            try
            {
                page = reference.GetPage();
                var size = reference.GetAdvisoryPageDimensions();
                ValidateDimensions(size);
                writer.AddPage((IXpsPageHandle)page, ref size, null, null, null, null);
                reference.DiscardPage();
            }
            finally { if (page != null && Marshal.IsComObject(page)) Marshal.ReleaseComObject(page); if (Marshal.IsComObject(reference)) Marshal.ReleaseComObject(reference); }
        }
        writer.Close();
    }

    /// <summary>
    /// Does nothing until WriteAndClose has created a target.
    /// </summary>
    public void CancelOwnedTarget() => _target?.Cancel();

    private static void ValidateDimensions(XpsNativeSize size)
    {
        // Written as !(x > 0) so that NaN, which fails every comparison, is rejected along with
        // zero and negatives, while IsFinite rejects infinities; for example, 612 by 792 passes,
        // and 0 or NaN throws.
        if (!(size.Width > 0) || !(size.Height > 0) || !float.IsFinite(size.Width) || !float.IsFinite(size.Height))
            throw new InvalidDataException("Invalid native page dimensions");
    }

    public void Dispose()
    {
        // Unadvise runs first, so no status callback arrives while objects are released; clearing
        // _advised keeps a second Dispose from unadvising again.
        if (_advised) { _connection!.Unadvise(_cookie); _advised = false; }
        // With reference equality, an object listed twice is released only once, since
        // FinalReleaseComObject already drops all of its wrapper's references.
        var disposed = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var item in _owned.AsEnumerable().Reverse())
            if (disposed.Add(item) && Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item);
        _owned.Clear();
        GC.KeepAlive(Status);
    }
}

internal sealed record PrintPackageStatusSnapshot(int? JobId, int Completion, int ErrorCode, bool ProtocolFault);

[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
[System.Runtime.InteropServices.ComVisible(true)]
public sealed class PrintPackageStatusSink : IPrintPackageStatusEvent
{
    // E_PENDING: the package is still being processed.
    private const int PendingStatus = unchecked((int)0x8000000A);

    private readonly object _sync = new();
    /// <summary>
    /// Continuations run asynchronously, so a waiter never resumes inline on the callback thread
    /// while the lock is held.
    /// </summary>
    private readonly TaskCompletionSource _available = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _terminal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int? _jobId;
    private int _completion;
    private int _errorCode;
    private bool _protocolFault;

    internal Task StatusAvailable => _available.Task;
    internal Task TerminalAvailable => _terminal.Task;
    internal PrintPackageStatusSnapshot Snapshot
    {
        get { lock (_sync) return new PrintPackageStatusSnapshot(_jobId, _completion, _errorCode, _protocolFault); }
    }

    public void PackageStatusUpdated(ref PrintPackageStatus status)
    {
        lock (_sync)
        {
            // A completion is only accepted for the known job ID, or for job ID 0 before any ID or fault.
            var validStage = status.JobId <= int.MaxValue &&
                (status.JobId == 0 || _jobId is null || _jobId.Value == (int)status.JobId) &&
                (status.JobId != 0 || (_jobId is null && !_protocolFault));
            // A job ID too large for int is a fault. A nonzero ID is recorded on first sight, and
            // a different later one, such as 7 then 9, marks a fault while 7 is kept.
            if (status.JobId > int.MaxValue)
                _protocolFault = true;
            else if (status.JobId != 0)
            {
                var id = (int)status.JobId;
                if (_jobId is { } existing && existing != id) _protocolFault = true;
                else _jobId = id;
            }
            // Completion outside 0 to 3 is a fault. A repeat of the recorded value is accepted,
            // but a different nonzero value or one at an invalid stage is a fault; for example, 1
            // then 1 is fine, and 1 then 3 faults with Completion staying 1.
            if (status.Completion is < 0 or > 3) _protocolFault = true;
            else if (status.Completion != 0 && (!validStage || (_completion != 0 && _completion != status.Completion))) _protocolFault = true;
            else if (status.Completion != 0) _completion = status.Completion;
            // E_PENDING while still in progress is not an error. Only the first other negative
            // status is kept, and later ones never overwrite it.
            var transitory = status.Completion == 0 && status.PackageStatus == PendingStatus;
            if (_errorCode >= 0 && status.PackageStatus < 0 && !transitory) _errorCode = status.PackageStatus;
            // StatusAvailable completes on the first update that carries an ID, a completion, an
            // error or a fault. TerminalAvailable completes only once a completion is recorded, so
            // a fault alone does not end the terminal wait.
            if (_jobId != null || _completion != 0 || _errorCode < 0 || _protocolFault) _available.TrySetResult();
            if (_completion != 0) _terminal.TrySetResult();
        }
    }
}
