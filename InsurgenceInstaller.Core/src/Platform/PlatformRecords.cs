namespace InsurgenceInstaller.Platform;

/// <summary>A .lnk at LinkPath that starts TargetPath in WorkingDirectory.</summary>
public sealed record ShortcutSpec(string LinkPath, string TargetPath, string WorkingDirectory, string Description);

/// <summary>What Apps &amp; features shows and runs for the game.</summary>
public sealed record UninstallEntry(string DisplayName, string DisplayVersion, string InstallLocation, string UninstallString);

/// <summary>An install already recorded on this machine; older entries may carry no version.</summary>
public sealed record ExistingInstall(string InstallLocation, string? Version);
