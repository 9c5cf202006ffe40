namespace InsurgenceInstaller.Platform;

/// <summary>
/// Everything this installer does to Windows itself: shortcuts, ACLs, the processes stuck further
/// down the stack, and the sanctioned way to get un-elevated again.
///
/// Kept behind an interface so the installer flow can be exercised on a machine that cannot do any
/// of it, without dragging PInvoke through every caller.
/// </summary>
public interface IWindowsIntegration {
    /// <summary>
    /// Each member is one Windows change the flow can request; implementations decide how it is
    /// carried out.
    /// </summary>
    void GrantUsersModify(string directory);
    void ProtectUninstaller(string path);
    void CreateShortcut(ShortcutSpec shortcut);
    void DeleteShortcut(string linkPath);
    void RemoveLegacyDepExemption(string exePath);
    void WriteUninstallEntry(UninstallEntry entry);
    void RemoveUninstallEntry();
    /// <summary>
    /// Lets the flow find an earlier install before deciding what to write or remove.
    /// </summary>
    ExistingInstall? ReadExistingInstall();
    void LaunchGameAsUser(string exePath, string workingDirectory);
    /// <summary>
    /// For files that cannot be deleted now, such as a running uninstaller.
    /// </summary>
    void ScheduleDeleteOnReboot(string path);
}
