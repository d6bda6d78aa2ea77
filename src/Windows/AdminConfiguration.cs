/*
 * Loads printer settings from a fixed file in the machine-wide common application data folder, and
 * reads the file only after both the folder and the file pass an ownership and access check. A
 * missing file yields default settings. SafeEventLog writes one line per stage to a per-user log
 * and then forwards the line and the stage to subscribers.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Minetra.Core;

namespace Minetra.Windows;

/// <summary>Protected printer configuration loaded from the machine-wide application data folder.</summary>
public static class AdminConfiguration
{
    public static string DirectoryPath
        => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRILETIA-MINETRA");

    public static PrinterSettings Load()
    {
        string file = System.IO.Path.Combine(DirectoryPath, "printer-settings.json");
        // A missing file is not an error, and defaults are returned without checking the folder.
        if (!File.Exists(file)) return PrinterSettings.Default();
        EnsureProtected(DirectoryPath);
        FileInfo info = new(file);
        // Files over 16,384 bytes or marked as reparse points are rejected before their access
        // rules are read.
        if (info.Length > 16_384 || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InstallerException(ErrorCode.SecurityControlFailed);
        EnsureProtected(file);
        return PrinterSettings.Parse(File.ReadAllText(file));
    }
    /// <summary>Fails unless the path is protected and not a redirected path.</summary>
    public static void EnsureProtected(string path)
    {
        string full = System.IO.Path.GetFullPath(path);
        // Walks from the full path up through each parent until GetDirectoryName returns null at
        // the root. For example, C:\A\b.json checks b.json, then C:\A, then C:\. Any existing
        // entry on the way that is a reparse point fails the check.
        for (string? candidate = full; !string.IsNullOrEmpty(candidate); candidate = System.IO.Path.GetDirectoryName(candidate))
            if ((File.Exists(candidate) || Directory.Exists(candidate)) && File.GetAttributes(candidate).HasFlag(FileAttributes.ReparsePoint)) throw new InstallerException(ErrorCode.SecurityControlFailed);
        FileSystemSecurity access = Directory.Exists(full) ? new DirectoryInfo(full).GetAccessControl() : new FileInfo(full).GetAccessControl();
        string[] trusted = { "S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" };
        // An owner that cannot be expressed as a SecurityIdentifier fails, just like an owner
        // outside the list.
        SecurityIdentifier owner = access.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier ?? throw new InstallerException(ErrorCode.SecurityControlFailed);
        if (!trusted.Contains(owner.Value)) throw new InstallerException(ErrorCode.SecurityControlFailed);
        // Inherited and explicit rules are both read. Any Allow rule that grants a write, delete,
        // permission or ownership right to a SID outside the list fails. Deny rules are not
        // considered.
        foreach (FileSystemAccessRule rule in access.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & (FileSystemRights.Write | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0 && !trusted.Contains(((SecurityIdentifier)rule.IdentityReference).Value))
                throw new InstallerException(ErrorCode.SecurityControlFailed);
    }
}

/// <summary>Local event log that records only the stage and the error code.</summary>
public sealed class SafeEventLog : IEventSink
{
    public string PathName { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRILETIA-MINETRA", "installer.log");
    public event Action<string>? Appended;
    public event Action<Stage, ErrorCode?>? Reported;
    public void Record(Stage stage, ErrorCode? error = null)
    {
        // The line holds only a UTC round-trip timestamp, the stage and the error code, or OK when
        // there is no error.
        string line = $"{DateTimeOffset.UtcNow:O} stage={stage} code={(error?.ToString() ?? "OK")}";
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName)!);
            // Once the log passes 262,144 bytes, it is deleted and restarted with this line rather
            // than trimmed.
            if (File.Exists(PathName) && new FileInfo(PathName).Length > 262_144) File.Delete(PathName);
            File.AppendAllText(PathName, line + Environment.NewLine);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // File errors are swallowed above, so subscribers are notified even when the write failed.
        Appended?.Invoke(line);
        Reported?.Invoke(stage, error);
    }
}
