/*
 * Makes the installer's changes to Windows: folder and file access rules, shortcuts through the
 * COM shell link, compatibility-layer cleanup, the uninstall registry entry, starting the game
 * without elevation, and deleting a file at reboot. The methods keep no state of their own apart
 * from the shared ComWrappers. The uninstall entry lives under one machine-wide key, which
 * ReadExistingInstall also reads to find an earlier install. Failures are thrown; callers such as
 * InstallRunner's Try decide whether a failure is fatal.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Windows.Interop;
using Microsoft.Win32;

namespace InsurgenceInstaller.Windows;

/// <summary>The installer's changes to Windows itself. The process runs elevated (app.manifest).</summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsIntegration : IWindowsIntegration
{
    /// <summary>
    /// WriteUninstallEntry, RemoveUninstallEntry and ReadExistingInstall must all use this same
    /// key.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PokemonInsurgence";
    private const string LayersKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    private const uint ClsctxInprocServer = 1;
    private const uint MovefileDelayUntilReboot = 4;
    private static readonly Guid ShellLinkClsid = new("00021401-0000-0000-C000-000000000046");
    /// <summary>
    /// One ComWrappers instance serves every shortcut call, wrapping raw COM pointers as
    /// IShellLinkW.
    /// </summary>
    private static readonly StrategyBasedComWrappers Wrappers = new();

    public void GrantUsersModify(string directory)
    {
        // Inherited by everything below, since the game writes beside itself.
        var folder = new DirectoryInfo(directory);
        // The rule is added to the folder's existing rules rather than replacing them, so the
        // rules already there stay.
        DirectorySecurity security = folder.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(
            Sid(WellKnownSidType.BuiltinUsersSid),
            FileSystemRights.Modify | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        folder.SetAccessControl(security);
    }

    public void ProtectUninstaller(string path)
    {
        // Inheritance is cut, so the folder's Modify for Users can't reach a file that runs elevated.
        var security = new FileSecurity();
        // Protecting the file with preserveInheritance false drops every inherited rule, so only
        // the three rules below apply: full control for Administrators and SYSTEM, read and run
        // for Users.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinAdministratorsSid), FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.LocalSystemSid), FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(Sid(WellKnownSidType.BuiltinUsersSid), FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }

    public void CreateShortcut(ShortcutSpec shortcut)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut.LinkPath)!);
        // A failing HRESULT becomes an exception before the pointer is used.
        Marshal.ThrowExceptionForHR(CoCreateInstance(ShellLinkClsid, 0, ClsctxInprocServer, typeof(IShellLinkW).GUID, out nint unknown));
        try
        {
            // UniqueInstance gives a wrapper that is not cached for this pointer; FinalRelease
            // drops the wrapper's own reference, and the finally block still releases the one
            // CoCreateInstance returned.
            var link = (IShellLinkW)Wrappers.GetOrCreateObjectForComInstance(unknown, CreateObjectFlags.UniqueInstance);
            link.SetPath(shortcut.TargetPath);
            link.SetWorkingDirectory(shortcut.WorkingDirectory);
            link.SetDescription(shortcut.Description);
            // The icon is index 0 of the target exe itself.
            link.SetIconLocation(shortcut.TargetPath, 0);
            ((IPersistFile)link).Save(shortcut.LinkPath, true);
            ((ComObject)(object)link).FinalRelease();
        }
        finally
        {
            Marshal.Release(unknown);
        }
    }

    public void DeleteShortcut(string linkPath)
    {
        // File.Delete throws when the folder itself is missing.
        if (File.Exists(linkPath))
        {
            File.Delete(linkPath);
        }
    }

    public void RemoveLegacyDepExemption(string exePath)
    {
        // Older installs opted the game out of DEP with a DisableNX layer on its path; other flags
        // in the same value stay.
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            using RegistryKey? layers = root.OpenSubKey(LayersKey, writable: true);
            if (layers?.GetValue(exePath) is not string value)
            {
                continue;
            }

            // Flags are separated by spaces; for example, "~ DisableNX RUNASADMIN" is kept as "~
            // RUNASADMIN".
            string[] flags = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] kept = flags.Where(f => !f.StartsWith("DisableNX", StringComparison.OrdinalIgnoreCase)).ToArray();
            // If no flag matched, the value is left exactly as it was.
            if (kept.Length == flags.Length)
            {
                continue;
            }

            // "~" only marks the value as set by a program; alone it means nothing.
            if (kept.All(f => f == "~"))
            {
                // For example, "~ DisableNX" leaves only "~", so the value is deleted; an empty
                // result also counts, since All is true on nothing.
                layers.DeleteValue(exePath);
            }
            else
            {
                layers.SetValue(exePath, string.Join(' ', kept));
            }
        }
    }

    public void WriteUninstallEntry(UninstallEntry entry)
    {
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", entry.DisplayName);
        key.SetValue("DisplayVersion", entry.DisplayVersion);
        key.SetValue("InstallLocation", entry.InstallLocation);
        key.SetValue("UninstallString", entry.UninstallString);
        // Apps & features offers Modify and Repair unless told there are none.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Removing a missing entry does nothing, so the undo can run after a failed write.
    /// </summary>
    public void RemoveUninstallEntry() => Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

    public ExistingInstall? ReadExistingInstall()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(UninstallKey);
        // An entry with no InstallLocation, or an empty one, counts as no install; DisplayVersion
        // may be null.
        return key?.GetValue("InstallLocation") is string location && location.Length > 0
            ? new ExistingInstall(location, key.GetValue("DisplayVersion") as string)
            : null;
    }

    public void LaunchGameAsUser(string exePath, string workingDirectory)
    {
        // Explorer runs as the signed-in user without elevation; asked to open the game, it starts
        // it as that user, in the game's own folder.
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
        };
        // ArgumentList quotes the path, so spaces in it survive.
        start.ArgumentList.Add(exePath);
        using Process? explorer = Process.Start(start);
    }

    public void ScheduleDeleteOnReboot(string path)
    {
        // A null new name with the delay-until-reboot flag asks Windows to delete the file at the
        // next boot; a failure raises the Win32 error code.
        if (!MoveFileEx(path, null, MovefileDelayUntilReboot))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    /// <summary>
    /// These built-in SIDs need no domain, so null is passed.
    /// </summary>
    private static SecurityIdentifier Sid(WellKnownSidType type) => new(type, null);

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint instance);

    /// <summary>
    /// SetLastError lets ScheduleDeleteOnReboot read the failure code with GetLastPInvokeError.
    /// </summary>
    [LibraryImport("kernel32.dll", EntryPoint = "MoveFileExW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool MoveFileEx(string existingFileName, string? newFileName, uint flags);
}
