/*
 * Locates the service's versioned program folders, its data folder and its registration file, and
 * applies fixed access rules to them. SecureDirectory and ProtectFile both go through Grant, which
 * replaces inherited permissions with full control for SYSTEM and Administrators, plus optional
 * read access for Users. WriteProtected uses ProtectFile to replace a file so the file never holds
 * default permissions. RejectLinks guards folders before they are created or written.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Hive.Core;

namespace Hive.Vpn;

public sealed record ServiceRegistration(string OwnerSid);

/// <summary>
/// Where the service keeps its program and data, and how those folders and files are secured:
/// SYSTEM and Administrators have full control, users read and execute program files only.
/// </summary>
public static class ServiceFiles
{
    /// <summary>
    /// Three version parts, for example 1.4.2, which name a program subfolder under Root.
    /// </summary>
    public static string Version { get; } = typeof(ServiceFiles).Assembly.GetName().Version!.ToString(3);

    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sample Vendor", "Hive Gateway VPN");

    public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sample Vendor", "Hive Gateway VPN");

    public static string RegistrationPath => Path.Combine(Data, "registration.json");

    public static string Executable(string version) => Path.Combine(Root, version, "HiveVpnService.exe");

    /// <summary>
    /// The OwnerSid is read from this file; JSON that deserializes to null throws.
    /// </summary>
    public static ServiceRegistration Registration() =>
        JsonSerializer.Deserialize<ServiceRegistration>(File.ReadAllBytes(RegistrationPath), Json.Options)
        ?? throw new InvalidDataException("The VPN service registration is invalid.");

    public static void RequireAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Windows administrator approval is required.");
    }

    public static void ValidateSid(string sid)
    {
        try
        {
            // A malformed string makes the constructor throw ArgumentException, and a well-formed
            // SID that is not an account fails IsAccountSid; both end in the same error.
            if (new SecurityIdentifier(sid).IsAccountSid()) return;
        }
        catch (ArgumentException)
        {
        }
        throw new InvalidDataException("The Windows account is invalid.");
    }

    private static void Grant(FileSystemSecurity security, bool readable, InheritanceFlags inheritance)
    {
        // Protection is turned on and inherited rules are discarded, so the parent folder's
        // permissions no longer reach the item.
        security.SetAccessRuleProtection(true, false);
        foreach (var account in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(account, null), FileSystemRights.FullControl,
                inheritance, PropagationFlags.None, AccessControlType.Allow));
        if (readable)
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute, inheritance, PropagationFlags.None, AccessControlType.Allow));
    }

    public static void SecureDirectory(string path, bool programFolder = false)
    {
        RejectLinks(path);
        // Links are checked before creation, so a redirected parent is never followed.
        var directory = Directory.CreateDirectory(path);
        var security = new DirectorySecurity();
        // Container and object inheritance pass these rules to files and folders created later;
        // only program folders give Users read access.
        Grant(security, programFolder, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        directory.SetAccessControl(security);
    }

    public static void ProtectFile(string path, bool executable = false)
    {
        var security = new FileSecurity();
        Grant(security, executable, InheritanceFlags.None);
        new FileInfo(path).SetAccessControl(security);
    }

    /// <summary>Refuses a folder that is, or lies below, a symbolic link or junction.</summary>
    public static void RejectLinks(string path)
    {
        // Walks from the full path up to the drive root, and skips folders that do not exist yet.
        for (var directory = new DirectoryInfo(Path.GetFullPath(path)); directory is not null; directory = directory.Parent)
            if (directory.Exists && (directory.LinkTarget is not null || directory.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                throw new InvalidDataException("The folder " + directory.FullName + " is redirected. Ask your administrator to review it.");
    }

    /// <summary>Writes beside the target, protects the new file, then moves it over the old one.</summary>
    public static async Task WriteProtected(string path, byte[] bytes)
    {
        // A random name in the target's own folder keeps the later move a rename on the same
        // volume.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file.
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await file.WriteAsync(bytes);
                // Flush(true) pushes the bytes to disk before the file replaces the target.
                file.Flush(true);
            }
            // Permissions are set while the file still has its temporary name, so the target never
            // appears with default permissions.
            ProtectFile(temporary);
            File.Move(temporary, path, true);
        }
        finally
        {
            // This runs when writing or the move failed, and removes the leftover.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
