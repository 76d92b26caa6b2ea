/*
 * Confirms that an existing, fully qualified directory belongs to the current Windows user before
 * it is used for backups. Validate rejects the path if it or any ancestor is a reparse point. It
 * then reads the directory's owner and access rules and passes them, with the user's SID, to
 * ValidateDescriptor for the rule-by-rule check. Every failure surfaces as the same IOException.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PrintSplitter.WindowsPrinting;

public static class WindowsPrivateBackupDirectory
{
    public static void Validate(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path)) throw Invalid();
        // Walks from the full path up to the drive root, where GetDirectoryName returns null, so a
        // junction or symlink anywhere in the chain fails the check.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw Invalid();
        using var identity = WindowsIdentity.GetCurrent();
        ValidateDescriptor(new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner),
            identity.User ?? throw Invalid());
    }

    internal static void ValidateDescriptor(DirectorySecurity security, SecurityIdentifier user)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // The owner must be the user, LocalSystem or BUILTIN\Administrators, and the rules must be
        // in canonical order.
        if (!TrustedIdentity(security.GetOwner(typeof(SecurityIdentifier)), user, system, admins)
            || !security.AreAccessRulesCanonical)
            throw Invalid();
        // Inherited rules are included. Deny rules are skipped, but every Allow rule must name one
        // of the three identities, so a rule granting Everyone read fails. At least one user rule
        // must inherit to both subfolders and files, keep propagating, and hold every Modify bit.
        // A user rule with only ObjectInherit does not count.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
        var owner = false;
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            if (!TrustedIdentity(rule.IdentityReference, user, system, admins)) throw Invalid();
            if (rule.IdentityReference.Equals(user)
                && (rule.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
                    == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)
                && (rule.PropagationFlags & PropagationFlags.NoPropagateInherit) == 0
                && (rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify)
                owner = true;
        }
        if (!owner) throw Invalid();
    }

    private static IOException Invalid() => new("OFFLINE_PRIVATE_DIRECTORY_REQUIRED");

    private static bool TrustedIdentity(IdentityReference? sid, SecurityIdentifier user, SecurityIdentifier system,
        SecurityIdentifier admins) => sid is not null
        && (sid.Equals(user) || sid.Equals(system) || sid.Equals(admins));
}
