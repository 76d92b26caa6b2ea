/*
 * Provides the client's WPF and shell dialogs: pickers for sources, backups and export targets,
 * yes/no and error boxes, and a modal page preview. It can also start a second instance of the app
 * for Office cleanup recovery. SourceFileTypes keeps the single list of source extensions, used
 * for both the picker filter and Supports. FieldTestReleaseStartup, when field testing is on,
 * checks the activation against ApprovedBetaKeys and rejects install paths with reparse points. It
 * then reads the release descriptor and its 64-byte signature under size caps and passes them to
 * FieldTestUiConfiguration.
 */
using System.IO;
using PrintSplitter.App.ViewModels;
using PrintSplitter.Infrastructure;
using PrintSplitter.Application;
using Microsoft.Win32;

namespace PrintSplitter.App.Services;

public interface IAppDialogService
{
    IReadOnlyList<string> PickSourceFiles();
    string? PickExportPath(string suggestedFileName, string extension);
    bool Confirm(string title, string message);
    void ShowError(string title, string message);
    /// <summary>
    /// Implementers that do not override this member report that no backup was chosen.
    /// </summary>
    string? PickPrintBackupFile() => null;
}

public interface IPagePreviewPresenter
{
    void ShowPagePreview(ReadOnlyPagePreviewViewModel preview);
}

public interface IOfficeCleanupRecoveryPresenter
{
    void OpenOfficeCleanupRecovery();
}

public sealed class WpfDialogService : IAppDialogService, IPagePreviewPresenter, IOfficeCleanupRecoveryPresenter
{
    public void OpenOfficeCleanupRecovery()
    {
        // Starts the same executable from the app's base folder with one argument. A null process
        // result throws a localized error. The handle is disposed at once, and the child process
        // is not awaited.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(AppContext.BaseDirectory, "PrintSplitter.App.exe"))
        {
            UseShellExecute = false,
            ArgumentList = { "--office-cleanup-recovery" }
        }) ?? throw new InvalidOperationException(PrintSplitter.Domain.Localization.SR.Get("App.Dialog.OpenOfficeRecoveryFailed"));
    }
    public string? PickPrintBackupFile()
    {
        var dialog = new OpenFileDialog { Title = PrintSplitter.Domain.Localization.SR.Get("App.Dialog.PickBackupTitle"), Multiselect = false, CheckFileExists = true, Filter = PrintSplitter.Domain.Localization.SR.Get("App.Dialog.PickBackupFilter") };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
    public void ShowPagePreview(ReadOnlyPagePreviewViewModel preview)
    {
        var window = new ReadOnlyPagePreviewWindow(preview);
        // The active window, if there is one, becomes the owner so the preview stays over it.
        // Otherwise the preview opens without an owner.
        var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w=>w.IsActive);
        if (owner is not null) window.Owner=owner;
        window.ShowDialog();
    }
    public IReadOnlyList<string> PickSourceFiles()
    {
        var dialog = new OpenFileDialog
        {
            Title = PrintSplitter.Domain.Localization.SR.Get("App.Dialog.PickFilesTitle"),
            Multiselect = true,
            CheckFileExists = true,
            Filter = SourceFileTypes.PickerFilter
        };
        // Cancelling returns an empty array, never null.
        return dialog.ShowDialog() == true ? dialog.FileNames : Array.Empty<string>();
    }

    public string? PickExportPath(string suggestedFileName, string extension)
    {
        // Any extension other than ".json" (case-insensitive) gets the CSV filter.
        var dialog = new SaveFileDialog
        {
            FileName = suggestedFileName,
            DefaultExt = extension,
            AddExtension = true,
            Filter = extension.Equals(".json", StringComparison.OrdinalIgnoreCase)
                ? PrintSplitter.Domain.Localization.SR.Get("App.Dialog.JsonFilter")
                : PrintSplitter.Domain.Localization.SR.Get("App.Dialog.CsvFilter")
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The default button is No, so only an explicit Yes returns true.
    /// </summary>
    public bool Confirm(string title, string message) =>
        System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
        == System.Windows.MessageBoxResult.Yes;

    public void ShowError(string title, string message) =>
        System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Error);
}

internal static class SourceFileTypes
{
    private static readonly string[] Patterns = ["*.docx", "*.xlsx", "*.pptx", "*.pdf", "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff"];
    /// <summary>
    /// The filter is rebuilt from the current localized format on every access, with the patterns
    /// joined by ';'.
    /// </summary>
    internal static string PickerFilter { get => PrintSplitter.Domain.Localization.SR.Format("App.Dialog.PickerFilter", string.Join(';', Patterns)); }

    /// <summary>
    /// For example, "scan.TIF" yields "*.TIF", which matches "*.tif" ignoring case. A path with no
    /// extension yields "*", which does not match.
    /// </summary>
    internal static bool Supports(string path) =>
        Patterns.Contains("*" + Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

public static class FieldTestReleaseStartup
{
    public static Task<FieldTestUiConfiguration?> FromApprovedConfigurationAsync(ActivationUiConfiguration? activation, CancellationToken ct = default)
    {
        if (!ApprovedBetaKeys.FieldTestEnabled) return Task.FromResult<FieldTestUiConfiguration?>(null);
        // The activation must use HttpActivationClient and carry the approved thumbprint. That one
        // client serves as both the plan source and the result transport, and the running version
        // is cut to three components.
        if (activation?.Client is not HttpActivationClient row || activation.UpdateSignerThumbprint!=ApprovedBetaKeys.UpdateSignerThumbprint) throw Invalid();
        return FromApprovedValuesAsync(true, AppContext.BaseDirectory, typeof(App).Assembly.GetName().Version!.ToString(3), ApprovedBetaKeys.UpdateSignerThumbprint, ApprovedBetaKeys.InstalledReleasePublicKeys, row, row, ct, ApprovedBetaKeys.ServiceEndpoint, ApprovedBetaKeys.FieldTestDisclosure);
    }
    public static async Task<FieldTestUiConfiguration?> FromApprovedValuesAsync(bool enabled,string installRoot,string runningVersion,string? publisher,IReadOnlyDictionary<string,string>? approvedKeys,IFieldTestPlanSource plans,IFieldTestResultTransport results,CancellationToken ct=default,Uri? approvedServiceOrigin=null,FieldTestServiceDisclosure? serviceDisclosure=null)
    {
        if (!enabled) return null; ct.ThrowIfCancellationRequested();
        // The publisher must be exactly 40 uppercase hex characters, so lowercase input is
        // rejected. One to four keys are required, and the install root must be fully qualified.
        if (publisher is not { Length: 40 } || publisher.Any(c => c is not (>= '0' and <= '9') and not (>= 'A' and <= 'F')) || approvedKeys is null || approvedKeys.Count is < 1 or > 4 || plans is null || results is null || !Path.IsPathFullyQualified(installRoot)) throw Invalid();
        if (serviceDisclosure is null) throw new InvalidOperationException("FIELD_TEST_SERVICE_DISCLOSURE_REQUIRED");
        // The disclosure is validated against the service origin before any release file is
        // opened.
        serviceDisclosure.Validate(approvedServiceOrigin);
        var root = Path.GetFullPath(installRoot);
        // Every folder from the install root up to the drive root is checked, and any reparse
        // point rejects startup.
        for (DirectoryInfo? item = new(root); item is not null; item = item.Parent) if ((item.Attributes & FileAttributes.ReparsePoint) is not 0) throw Invalid();
        // The caps are 262144 bytes for the descriptor and 64 bytes for the signature.
        using var payloadStream = Open(root,"PrintSplitter.release.json",InstalledReleaseDescriptorContract.MaximumBytes);
        using var signatureStream = Open(root,"PrintSplitter.release.sig",64);
        var payload = await Read(payloadStream,InstalledReleaseDescriptorContract.MaximumBytes,ct);
        var signature = await Read(signatureStream,64,ct);
        // Open already caps the signature at 64 bytes, so this accepts only a signature of exactly
        // 64 bytes.
        if (signature.Length!=64) throw Invalid();
        return await FieldTestUiConfiguration.FromSignedDescriptorAsync(root,payload,signature,approvedKeys,runningVersion,publisher,plans,results,ct,serviceDisclosure);
    }
    /// <summary>
    /// Directories and reparse points are refused before opening. The length must be at least 1 and
    /// within both int range and the cap. On rejection the stream is disposed so the file is not
    /// left open.
    /// </summary>
    private static FileStream Open(string root,string name,int maximum) { var path=Path.Combine(root,name); if ((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0) throw Invalid(); var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.Asynchronous|FileOptions.SequentialScan); if (s.Length is < 1 or > int.MaxValue || s.Length>maximum) {s.Dispose();throw Invalid();} return s; }
    private static async Task<byte[]> Read(FileStream stream,int maximum,CancellationToken ct)
    {
        using var ms=new MemoryStream(); var bytes=new byte[4096]; int n;
        // Counting the bytes actually read keeps the cap in force even if the file grew after Open
        // checked its length.
        while ((n=await stream.ReadAsync(bytes,ct))!=0) { if (ms.Length+n>maximum) throw Invalid(); await ms.WriteAsync(bytes.AsMemory(0,n),ct); }
        return ms.ToArray();
    }
    /// <summary>
    /// Every startup rejection throws this one message code.
    /// </summary>
    private static InvalidOperationException Invalid() => new("FIELD_TEST_RELEASE_STARTUP_INVALID");
}
