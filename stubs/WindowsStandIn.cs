// Stand-in for Windows, used where the installer runs on another system. It is not Windows and
// does not imitate it: it keeps the state the flow reads back as plain files under one folder
// (shortcut files holding their target, the uninstall entry as JSON) and writes one journal line
// for each other call, so a run here can be followed and checked.
using System.Text.Json;
using System.Text.Json.Serialization;
using InsurgenceInstaller.Platform;

namespace InsurgenceInstaller.Stubs;

public sealed class WindowsStandIn : IWindowsIntegration
{
    private readonly string _root;

    public WindowsStandIn(string root)
    {
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        Paths = new InstallerPaths(
            Path.Combine(_root, "Program Files"),
            Path.Combine(_root, "Start Menu"),
            Path.Combine(_root, "Desktop"),
            Path.Combine(_root, "Downloads"));
    }

    /// <summary>This stand-in's own Program Files, Start Menu, desktop and downloads.</summary>
    public InstallerPaths Paths { get; }

    public string JournalPath => Path.Combine(_root, "journal.log");

    private string EntryPath => Path.Combine(_root, "uninstall-entry.json");

    public void GrantUsersModify(string directory) => Journal($"GrantUsersModify {directory}");

    public void ProtectUninstaller(string path) => Journal($"ProtectUninstaller {path}");

    public void CreateShortcut(ShortcutSpec shortcut)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut.LinkPath)!);
        File.WriteAllText(shortcut.LinkPath, shortcut.TargetPath);
    }

    public void DeleteShortcut(string linkPath)
    {
        // File.Delete throws when the folder itself is missing, as this stand-in's may be.
        if (File.Exists(linkPath))
        {
            File.Delete(linkPath);
        }
    }

    public void RemoveLegacyDepExemption(string exePath) => Journal($"RemoveLegacyDepExemption {exePath}");

    public void WriteUninstallEntry(UninstallEntry entry) =>
        File.WriteAllText(EntryPath, JsonSerializer.Serialize(entry, StandInJsonContext.Default.UninstallEntry));

    public void RemoveUninstallEntry() => File.Delete(EntryPath);

    public ExistingInstall? ReadExistingInstall() =>
        File.Exists(EntryPath) && JsonSerializer.Deserialize(File.ReadAllText(EntryPath), StandInJsonContext.Default.UninstallEntry) is { } entry
            ? new ExistingInstall(entry.InstallLocation, entry.DisplayVersion)
            : null;

    public void LaunchGameAsUser(string exePath, string workingDirectory) => Journal($"LaunchGameAsUser {exePath} in {workingDirectory}");

    public void ScheduleDeleteOnReboot(string path) => Journal($"ScheduleDeleteOnReboot {path}");

    private void Journal(string line) => File.AppendAllText(JournalPath, $"{DateTime.Now:s} {line}{Environment.NewLine}");
}

[JsonSerializable(typeof(UninstallEntry))]
internal sealed partial class StandInJsonContext : JsonSerializerContext;
