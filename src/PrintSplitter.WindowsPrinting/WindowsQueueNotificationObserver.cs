/*
 * Watches one print queue's job notifications (status, document name, total pages, pages
 * printed) for the span of one native submission and feeds them, as packets, into the
 * QueueNotificationCompletion registered for that printer and document name. The queue's current
 * jobs are read once as a snapshot before the submission starts, and again after the spooler
 * reports lost notifications. After Finish the watch goes on until the completion reaches an end
 * state, or for at most ten minutes, the registry's own window; then the handles are closed and
 * the completion is told whether they were released. Start returns null when the printer and
 * name are already tracked or the queue cannot be watched.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PrintSplitter.WindowsPrinting;

internal sealed class WindowsQueueNotificationObserver
{
    private const ushort JobNotifyType = 1;
    private const uint OptionsRefresh = 0x1;
    private const uint InfoDiscarded = 0x1;
    private static readonly short[] Fields = [0x0A, 0x0D, 0x14, 0x15];
    private static readonly TimeSpan FinishWindow = TimeSpan.FromMinutes(10);

    private readonly QueueNotificationCompletion _state;
    private readonly TimeProvider _time;
    private readonly IntPtr _printer;
    private readonly IntPtr _change;
    private readonly IntPtr _fields;
    private readonly IntPtr _type;
    private readonly IntPtr _options;
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _finishRequested;

    private WindowsQueueNotificationObserver(QueueNotificationCompletion state, TimeProvider time, IntPtr printer)
    {
        _state = state;
        _time = time;
        _printer = printer;
        _fields = Marshal.AllocHGlobal(sizeof(short) * Fields.Length);
        Marshal.Copy(Fields, 0, _fields, Fields.Length);
        _type = Marshal.AllocHGlobal(Marshal.SizeOf<NotifyOptionsType>());
        Marshal.StructureToPtr(new NotifyOptionsType { Type = JobNotifyType, Count = (uint)Fields.Length, Fields = _fields }, _type, false);
        _options = Marshal.AllocHGlobal(Marshal.SizeOf<NotifyOptions>());
        Marshal.StructureToPtr(new NotifyOptions { Version = 2, Count = 1, Types = _type }, _options, false);
        _change = FindFirstPrinterChangeNotification(printer, 0, 0, _options);
    }

    internal static WindowsQueueNotificationObserver? Start(QueueCompletionRegistry registry, string printerId, string documentName, TimeProvider time)
    {
        var entry = registry.Register(printerId, documentName);
        if (entry is null) return null;
        WindowsQueueNotificationObserver? observer = null;
        try
        {
            if (WindowsPrinterDriverIdentity.OpenPrinter(printerId, out var printer, IntPtr.Zero))
            {
                observer = new WindowsQueueNotificationObserver(entry.State, time, printer);
                if (observer._change != new IntPtr(-1) && observer.Read(refresh: true))
                {
                    var thread = new Thread(observer.Watch) { IsBackground = true, Name = "PrintSplitter.QueueNotifications" };
                    thread.Start();
                    return observer;
                }
            }
        }
        catch (Exception)
        {
            // Falls through: the submission goes on without notification evidence.
        }
        // An untracked submission settles its registration at once, so no query waits for it.
        entry.State.Fail();
        entry.State.NativeSettled(false);
        entry.State.Close(observer?.Release() ?? false);
        return null;
    }

    internal void BindReceipt(bool accepted, int? windowsJobId) => _state.BindReceipt(accepted, windowsJobId);

    internal void NativeSettled(bool successful) => _state.NativeSettled(successful);

    internal void Abort() => _state.Fail();

    internal void Finish()
    {
        _finishRequested = true;
        _wake.Set();
    }

    private void Watch()
    {
        try
        {
            using var change = new ChangeHandle(_change);
            long? deadline = null;
            while (true)
            {
                if (_finishRequested)
                {
                    deadline ??= Environment.TickCount64 + (long)FinishWindow.TotalMilliseconds;
                    if (_state.Terminal || Environment.TickCount64 >= deadline) break;
                }
                var timeout = deadline is { } end ? (int)Math.Max(0, end - Environment.TickCount64) : Timeout.Infinite;
                if (WaitHandle.WaitAny([change, _wake], timeout) == 0 && !Read(refresh: false)) break;
            }
        }
        catch (Exception)
        {
            _state.Fail();
        }
        finally
        {
            _state.Close(Release());
        }
    }

    /// <summary>
    /// Reads the pending notifications, or with refresh the queue's current jobs, into one packet.
    /// A lost batch is followed by a refresh. False means the spooler call failed and the
    /// completion has been failed.
    /// </summary>
    private bool Read(bool refresh)
    {
        if (refresh) Marshal.WriteInt32(_options, 4, (int)OptionsRefresh);
        bool read;
        IntPtr info;
        try { read = FindNextPrinterChangeNotification(_change, out _, refresh ? _options : IntPtr.Zero, out info); }
        finally { if (refresh) Marshal.WriteInt32(_options, 4, 0); }
        if (!read) { _state.Fail(); return false; }
        if (info == IntPtr.Zero) return true;
        uint flags;
        try
        {
            flags = (uint)Marshal.ReadInt32(info, 4);
            var count = Marshal.ReadInt32(info, 8);
            var dataOffset = IntPtr.Size == 8 ? 16 : 12;
            var entrySize = IntPtr.Size == 8 ? 32 : 20;
            var unionOffset = IntPtr.Size == 8 ? 16 : 12;
            var fields = new List<QueueNotificationField>(count);
            for (var i = 0; i < count; i++)
            {
                var item = info + dataOffset + i * entrySize;
                if ((ushort)Marshal.ReadInt16(item, 0) != JobNotifyType) continue;
                var field = (ushort)Marshal.ReadInt16(item, 2);
                var jobId = (uint)Marshal.ReadInt32(item, 8);
                fields.Add(field == 0x0D
                    ? new QueueNotificationField(jobId, field, Name: Marshal.PtrToStringUni(Marshal.ReadIntPtr(item, unionOffset + IntPtr.Size)))
                    : new QueueNotificationField(jobId, field, Number: (uint)Marshal.ReadInt32(item, unionOffset)));
            }
            _state.Observe(new QueueNotificationPacket(flags, fields), refresh, _time.GetUtcNow());
        }
        finally { FreePrinterNotifyInfo(info); }
        return (flags & InfoDiscarded) == 0 || refresh || Read(refresh: true);
    }

    private bool Release()
    {
        var released = _change == new IntPtr(-1) || FindClosePrinterChangeNotification(_change);
        released &= WindowsPrinterDriverIdentity.ClosePrinter(_printer);
        Marshal.FreeHGlobal(_options);
        Marshal.FreeHGlobal(_type);
        Marshal.FreeHGlobal(_fields);
        return released;
    }

    /// <summary>Lets the spooler's change handle be waited on beside the wake event; it does not own the handle.</summary>
    private sealed class ChangeHandle : WaitHandle
    {
        public ChangeHandle(IntPtr handle) => SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: false);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyOptions
    {
        public uint Version;
        public uint Flags;
        public uint Count;
        public IntPtr Types;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyOptionsType
    {
        public ushort Type;
        public ushort Reserved0;
        public uint Reserved1;
        public uint Reserved2;
        public uint Count;
        public IntPtr Fields;
    }

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern IntPtr FindFirstPrinterChangeNotification(IntPtr printer, uint filter, uint options, IntPtr notifyOptions);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FindNextPrinterChangeNotification(IntPtr change, out uint changeFlags, IntPtr notifyOptions, out IntPtr notifyInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FreePrinterNotifyInfo(IntPtr notifyInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool FindClosePrinterChangeNotification(IntPtr change);
}
