/*
 * Turns startup arguments and the build flavour into the data root and mode flags the client runs
 * with. Two argument forms select throwaway roots under dedicated temporary folders, one for
 * visible acceptance and one for smoke tests. Each is checked for shape and for reparse points
 * along its path, and every other argument shape is rejected. With no arguments, development and
 * internal beta builds get their own fixed folders under local app data. Only a plain release
 * build uses the default paths with simulation turned off.
 */
using System.IO;
using PrintSplitter.Infrastructure;

namespace PrintSplitter.App.Services;

public sealed record ClientLaunchProfile(AppPaths Paths, bool SimulationOnly, bool SmokeTest,
    bool InternalBetaBuild = false, bool VisibleAcceptance = false)
{
    /// <summary>
    /// The build flavour comes from the build: a Debug build is a development build, a Release
    /// build the plain release.
    /// </summary>
    public static ClientLaunchProfile Parse(string[] args) => Parse(args, DevelopmentBuild);

#if DEBUG
    private const bool DevelopmentBuild = true;
#else
    private const bool DevelopmentBuild = false;
#endif

    /// <summary>Production uses the already-resolved AppPaths; non-production modes remain isolated and simulation-only.</summary>
    public static ClientLaunchProfile Parse(string[] args, bool developmentBuild, bool internalBetaBuild = false)
    {
        // This is the only branch that can return a profile with both InternalBetaBuild and
        // VisibleAcceptance set.
        if (args.Length == 2 && args[0] == "--visible-acceptance-data-root")
        {
            if (!developmentBuild && !internalBetaBuild)
            {
                throw new InvalidDataException("Visible acceptance requires a development or internal beta build.");
            }
            var requested = args[1];
            // Relative, drive-relative and UNC inputs (those starting with two backslashes) are
            // refused before the path is normalised.
            if (!Path.IsPathFullyQualified(requested) || requested.StartsWith(@"\\", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Visible acceptance requires a canonical local absolute path.");
            }
            var root = Path.GetFullPath(requested);
            var expectedParent = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PrintSplitter.VisibleAcceptance"));
            // Comparing the raw argument with its GetFullPath form rejects input that
            // normalisation would alter, such as a trailing separator or "..". The parent must be
            // exactly the dedicated folder. The last segment must be a 32-hex-digit "N"-format
            // GUID other than Guid.Empty. An existing file with that name is refused.
            if (!string.Equals(requested, root, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetDirectoryName(root), expectedParent, StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(Path.GetFileName(root), "N", out var session)
                || session == Guid.Empty
                || File.Exists(root))
            {
                throw new InvalidDataException("Visible acceptance data must be a GUID directory directly under the dedicated temporary root.");
            }
            // The walk runs from the session folder up to the drive root. Missing nodes are
            // skipped, so a folder not yet created passes, but any existing reparse point on the
            // way fails.
            for (DirectoryInfo? node = new(root); node is not null; node = node.Parent)
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(node.FullName); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Visible acceptance data cannot traverse reparse points.");
                }
            }
            return new ClientLaunchProfile(AppPaths.FromRoot(root), true, false, internalBetaBuild, true);
        }
        if (args.Length == 2 && args[0] == "--smoke-data-root")
        {
            var root = Path.GetFullPath(args[1]);
            // The trailing separator stops a sibling such as "PrintSplitter.SmokeX" from passing
            // the prefix test. Unlike visible acceptance, any depth below the root is accepted as
            // long as the last segment parses as a GUID.
            var expectedParent = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PrintSplitter.Smoke")) + Path.DirectorySeparatorChar;
            if (!root.StartsWith(expectedParent, StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(Path.GetFileName(root), "N", out _))
            {
                throw new InvalidDataException("Smoke data must be a unique directory under the dedicated temporary root.");
            }
            // The loop stops once it climbs above the dedicated root, so only the nodes from the
            // smoke folder up to that root are checked. Nodes that do not exist yet are ignored.
            for (DirectoryInfo? node = new(root); node is not null && node.FullName.Length >= expectedParent.TrimEnd(Path.DirectorySeparatorChar).Length; node = node.Parent)
            {
                if (node.Exists && node.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new InvalidDataException("Smoke data cannot traverse reparse points.");
                }
            }
            // Smoke mode always reports InternalBetaBuild as false, even in a beta build.
            return new ClientLaunchProfile(AppPaths.FromRoot(root), true, true);
        }
        if (args.Length != 0)
        {
            throw new InvalidDataException("Unsupported startup arguments.");
        }
        // If both flags are set, the development folder wins over the internal beta folder.
        if (developmentBuild)
        {
            return new ClientLaunchProfile(
                AppPaths.FromRoot(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PrintSplitter.Development")),
                true,
                false);
        }
        if (internalBetaBuild)
        {
            return new ClientLaunchProfile(
                AppPaths.FromRoot(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PrintSplitter.InternalBeta")),
                true,
                false,
                true);
        }
        // This is the only return with SimulationOnly false.
        return new ClientLaunchProfile(AppPaths.CreateDefault(), false, false);
    }

    /// <summary>
    /// The internal beta title is a fixed English string. Every other profile uses the localized
    /// title.
    /// </summary>
    public string WindowTitle => InternalBetaBuild ? "PrintSplitter 1.2.0 Internal Beta / Unsigned / Internal Testing Only" : PrintSplitter.Domain.Localization.SR.Get("App.Profile.WindowTitle");
    public string SafetyNotice => InternalBetaBuild
        ? PrintSplitter.Domain.Localization.SR.Get("App.Profile.InternalBetaSubtitle")
        : PrintSplitter.Domain.Localization.SR.Get("App.Profile.PhysicalConfirmSubtitle");
}
