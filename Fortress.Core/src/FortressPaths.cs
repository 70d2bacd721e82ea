/*
 * Builds absolute paths for a root folder and its data, logs and database file, with factory
 * methods choosing the root for a service or development host. EnsureCreated creates the root
 * first, optionally replaces its Windows access rules, and then creates the subfolders beneath it.
 */
namespace Fortress.Core;

using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>
/// Central, validated filesystem layout used by both development and Windows Service hosts.
/// </summary>
public sealed class FortressPaths
{
    public FortressPaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // Relative roots resolve against the current directory, so every derived path is absolute.
        Root = Path.GetFullPath(root);
        DataDirectory = Path.Combine(Root, "data");
        LogDirectory = Path.Combine(Root, "logs");
        DatabaseFile = Path.Combine(DataDirectory, "fortress.db");
    }

    public string Root { get; }
    public string DataDirectory { get; }
    public string LogDirectory { get; }
    public string DatabaseFile { get; }

    public static FortressPaths ForService()
        => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fortress360"));

    public static FortressPaths ForDevelopment()
    {
        // A missing, empty or whitespace-only value falls back to the per-user local application
        // data folder.
        var configured = Environment.GetEnvironmentVariable("FORTRESS_DATA_DIR");
        return new FortressPaths(string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fortress360-dev")
            : configured);
    }

    public void EnsureCreated(bool restrictToAdministrators)
    {
        Directory.CreateDirectory(Root);
        if (restrictToAdministrators && OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            // Protecting the ACL drops inherited entries, so only the two rules added below grant
            // access.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            new DirectoryInfo(Root).SetAccessControl(security);
        }

        // Folders created here inherit the container and object rules set on Root above.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
