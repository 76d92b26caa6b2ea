/*
 * Detects installed office engines by resolving a fixed list of ProgIDs, in both the 32-bit and
 * 64-bit registry views, to their LocalServer32 executable. Only fully qualified, existing local
 * executables whose version-info company and file name classify into a known family are kept. Each
 * hit becomes a descriptor with its file version, PE machine type, and a block reason for one
 * specific version. Duplicates across views are merged by family, kind and path.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection.PortableExecutable;
using PrintSplitter.Application;

namespace PrintSplitter.Rendering;

public sealed class OfficeEngineCatalog : IOfficeEngineCatalog
{
    /// <summary>
    /// Enumeration runs on the thread pool; the token is also checked before each ProgID.
    /// </summary>
    public Task<IReadOnlyList<OfficeEngineDescriptor>> GetInstalledAsync(CancellationToken cancellationToken = default) => Task.Run(() => Enumerate(cancellationToken), cancellationToken);
    private static IReadOnlyList<OfficeEngineDescriptor> Enumerate(CancellationToken ct)
    {
        var found = new List<OfficeEngineDescriptor>();
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
        {
            using var classes = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot, view);
            foreach (var (progId, kind) in new[] { ("KWPS.Application", OfficeDocumentKind.Docx), ("KET.Application", OfficeDocumentKind.Xlsx), ("KWPP.Application", OfficeDocumentKind.Pptx), ("Word.Application", OfficeDocumentKind.Docx), ("Excel.Application", OfficeDocumentKind.Xlsx), ("PowerPoint.Application", OfficeDocumentKind.Pptx) })
            {
                ct.ThrowIfCancellationRequested();
                using var clsid = classes.OpenSubKey(progId + "\\CLSID");
                // Missing keys or non-string default values skip that ProgID silently.
                if (clsid?.GetValue("") is not string classId) continue;
                using var server = classes.OpenSubKey("CLSID\\" + classId + "\\LocalServer32");
                if (server?.GetValue("") is not string command) continue;
                // Only text up to and including the first ".exe" is kept, which drops arguments.
                // Spaces and quotes are then trimmed, e.g. "C:\Apps\x.exe" /Automation becomes
                // C:\Apps\x.exe.
                var index = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); if (index < 0) continue;
                var executable = command[..(index + 4)].Trim().Trim('"');
                // Relative paths, UNC paths and paths that do not exist are skipped.
                if (!Path.IsPathFullyQualified(executable) || executable.StartsWith(@"\\") || !File.Exists(executable)) continue;
                // Normalize 8.3 short names from the registry into the long path form.
                var builder = new System.Text.StringBuilder(32768);
                // A zero return leaves the registry path as it was.
                if (GetLongPathName(executable, builder, (uint)builder.Capacity) > 0) executable = builder.ToString();
                var info = FileVersionInfo.GetVersionInfo(executable);
                var family = Classify(info.CompanyName ?? "", Path.GetFileName(executable)); if (family is null) continue;
                using var stream = File.OpenRead(executable); using var pe = new PEReader(stream);
                var machine = pe.PEHeaders.CoffHeader.Machine.ToString();
                var version = info.FileVersion ?? "unknown";
                var normalized = version.Replace(',', '.').Replace(" ", "");
                // Only the Wps PowerPoint engine whose version, after commas become dots and
                // spaces are removed, equals 12.1.0.23542 gets a block reason; NormalizeAsync
                // rejects engines carrying one.
                var block = family == OfficeEngineFamily.Wps && kind == OfficeDocumentKind.Pptx && normalized == "12.1.0.23542"
                    ? "WPS_PPTX_12_1_0_23542_MACRO_CONTROL_NOT_ENFORCED" : null;
                found.Add(new OfficeEngineDescriptor(family.Value, kind, progId, executable, version, machine, false, block));
            }
        }
        // When both views yield the same family, kind and path, DistinctBy keeps the first, which
        // comes from the 32-bit view.
        return [.. found.DistinctBy(e => (e.Family, e.Kind, e.ExecutablePath))];
    }
    public static OfficeEngineFamily? Classify(string company, string executableName)
    {
        // Both the company string and the lowercased file name must match, so a renamed executable
        // or an unexpected company yields null and the engine is skipped.
        var name = executableName.ToLowerInvariant();
        if (company.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) && name is "winword.exe" or "excel.exe" or "powerpnt.exe") return OfficeEngineFamily.MicrosoftOffice;
        if (company.Contains("Kingsoft", StringComparison.OrdinalIgnoreCase) && name is "wps.exe" or "et.exe" or "wpp.exe") return OfficeEngineFamily.Wps;
        return null;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetLongPathName", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetLongPathName(string shortPath, System.Text.StringBuilder longPath, uint capacity);
}
