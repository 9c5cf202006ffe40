namespace InsurgenceInstaller.Startup;

/// <summary>
/// How the process was summoned. Kept as plain arguments rather than magic numbers in launch URIs,
/// so a shortcut from an old install and today's binary still agree on what `/uninstall` means.
/// </summary>
public enum LaunchMode {
    /// <summary>
    /// The default flow when no mode argument is given.
    /// </summary>
    Install,

    Uninstall,

    /// <summary>
    /// A non-elevated process the elevated uninstaller spawned through the shell.
    /// </summary>
    UninstallWorker,
}
