using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using RalmeRo.Contracts;

namespace RalmeRo.Service.Engine;

/// <summary>
/// The data, rules and logs directories with explicit protected DACLs
/// (PROTECTED: no inherited grant may loosen them): LocalSystem and
/// Administrators FullControl, Users Read+Execute at container/object
/// inheritance. Existing directories get the same DACL reapplied.
/// </summary>
internal static class DataDirectory
{
    public static void EnsureCreated()
    {
        if (!OperatingSystem.IsWindows())
        {
            // No Windows ACLs here: plain directories (the data directory comes with them).
            Directory.CreateDirectory(Identifiers.RulesDirectory);
            Directory.CreateDirectory(Identifiers.LogsDirectory);
            return;
        }
        var security = BuildSecurity();
        foreach (var path in new[] { Identifiers.DataDirectory, Identifiers.RulesDirectory, Identifiers.LogsDirectory })
        {
            var info = new DirectoryInfo(path);
            if (info.Exists)
            {
                info.SetAccessControl(security);
            }
            else
            {
                info.Create(security);
            }
        }
        // The config file and the service state file are private: tighten
        // existing ones with the private-file DACL so they do not keep the
        // directory's Users read grant.
        foreach (var filePath in new[] { Identifiers.ConfigPath, ServiceState.Path })
        {
            var file = new FileInfo(filePath);
            if (file.Exists)
            {
                file.SetAccessControl(BuildPrivateFileSecurity());
            }
        }
    }

    /// <summary>
    /// Writes a private file atomically: a temp file created with the tight
    /// protected DACL, then moved over the target, so readers see the old file
    /// or the complete new one, and inherited grants cannot loosen it.
    /// </summary>
    public static void WritePrivateFile(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.Delete(temp);
        var bytes = Encoding.UTF8.GetBytes(content);
        if (!OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
            return;
        }
        using (var stream = new FileInfo(temp).Create(
            FileMode.CreateNew,
            FileSystemRights.FullControl,
            FileShare.None,
            bufferSize: 4096,
            FileOptions.WriteThrough,
            BuildPrivateFileSecurity()))
        {
            stream.Write(bytes);
        }
        File.Move(temp, path, overwrite: true);
    }

    private static FileSecurity BuildPrivateFileSecurity()
    {
        var security = new FileSecurity();
        // Protected, LocalSystem and Administrators only: the directory's
        // Users read grant does not descend onto it.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl,
            AccessControlType.Allow));
        return security;
    }

    private static DirectorySecurity BuildSecurity()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            inherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl,
            inherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute,
            inherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        return security;
    }
}
