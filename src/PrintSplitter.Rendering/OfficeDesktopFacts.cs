/*
 * Holds what one desktop and session read produced, with separate fields for read errors and
 * cleanup errors.
 */
namespace PrintSplitter.Rendering;

internal sealed class OfficeDesktopFacts { public bool Complete; public string WindowStation; public string ThreadDesktop; public string InputDesktop; public string ReadError; public int NativeError; public string CleanupError; public int CleanupNativeError; public OfficeDesktopSession[] Sessions; }
