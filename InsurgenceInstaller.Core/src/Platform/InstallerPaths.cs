namespace InsurgenceInstaller.Platform;

/// <summary>The system folders the install touches.</summary>
public sealed record InstallerPaths(string ProgramFilesDir, string StartMenuDir, string DesktopDir, string DownloadDir)
{
    public string DefaultInstallDir => Path.Combine(ProgramFilesDir, "Pokemon Insurgence");

    public string StartMenuShortcut => Path.Combine(StartMenuDir, "Pokémon Insurgence.lnk");

    public string DesktopShortcut => Path.Combine(DesktopDir, "Pokémon Insurgence.lnk");

    /// <summary>The game is installed for all users, so the shortcuts go to the shared folders.</summary>
    public static InstallerPaths ForWindows() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pokemon Insurgence Setup"));
}
