/*
 * Reads the driver identity of a Windows print queue from the spooler's DRIVER_INFO_6: the
 * version as "driver6:{cVersion}:{driver version}:{driver date}" (both as 16 hex digits, the form
 * the diagnostic sanitizer accepts) and the driver's hardware id. Any failure yields nulls, so a
 * queue without readable driver data still maps to a profile. Also holds the OpenPrinter and
 * ClosePrinter calls that the queue notification observer shares.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace PrintSplitter.WindowsPrinting;

internal static class WindowsPrinterDriverIdentity
{
    internal static (string? DriverVersion, string? DriverHardwareId) ReadMetadata(string printerId)
    {
        if (!OpenPrinter(printerId, out var printer, IntPtr.Zero)) return (null, null);
        var buffer = IntPtr.Zero;
        try
        {
            GetPrinterDriver(printer, null, 6, IntPtr.Zero, 0, out var needed);
            if (needed <= 0) return (null, null);
            buffer = Marshal.AllocHGlobal(needed);
            if (!GetPrinterDriver(printer, null, 6, buffer, needed, out _)) return (null, null);
            var info = Marshal.PtrToStructure<DriverInfo6>(buffer);
            var date = ((ulong)(uint)info.DriverDate.dwHighDateTime << 32) | (uint)info.DriverDate.dwLowDateTime;
            var hardwareId = Marshal.PtrToStringUni(info.HardwareId);
            return ($"driver6:{info.Version}:{info.DriverVersion:X16}:{date:X16}",
                string.IsNullOrWhiteSpace(hardwareId) ? null : hardwareId.Trim());
        }
        finally
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            ClosePrinter(printer);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DriverInfo6
    {
        public uint Version;
        public IntPtr Name, Environment, DriverPath, DataFile, ConfigFile, HelpFile, DependentFiles,
            MonitorName, DefaultDataType, PreviousNames;
        public FILETIME DriverDate;
        public ulong DriverVersion;
        public IntPtr ManufacturerName, OemUrl, HardwareId, Provider;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    internal static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterDriverW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterDriver(IntPtr printer, string? environment, int level, IntPtr driverInfo, int size, out int needed);
}
