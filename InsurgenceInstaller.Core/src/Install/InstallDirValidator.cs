using InsurgenceInstaller.Platform;

namespace InsurgenceInstaller.Install;

/// <summary>The rules for the folder typed on the options page.</summary>
public static class InstallDirValidator
{
    /// <summary>Why the folder can't be used, or null.</summary>
    public static string? Problem(string? dir, InstallerPaths paths)
    {
        if (string.IsNullOrWhiteSpace(dir))
        {
            return "Choose a folder to install into.";
        }

        if (!Path.IsPathFullyQualified(dir.Trim()))
        {
            return "Enter the full path of a folder, including its drive.";
        }

        string normalized = Normalize(dir);
        if (File.Exists(normalized))
        {
            return "There is a file with that name; choose a folder.";
        }

        string[] reserved = [paths.ProgramFilesDir, paths.StartMenuDir, paths.DesktopDir, paths.DownloadDir];
        return reserved.Any(r => string.Equals(Normalize(r), normalized, StringComparison.OrdinalIgnoreCase))
            ? "That folder belongs to Windows or to this installer; choose a folder of its own for the game."
            : null;
    }

    public static string Normalize(string dir) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir.Trim()));

    public static bool IsEmptyOrMissing(string dir) => !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any();

    public static bool LooksLikeOurInstall(string dir, ExistingInstall? existing) =>
        existing is not null && string.Equals(Normalize(dir), Normalize(existing.InstallLocation), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The folder itself when it is empty, missing or holds our install; otherwise a game folder
    /// inside it, so the game's files never mix with someone else's.
    /// </summary>
    public static string Suggest(string dir, ExistingInstall? existing)
    {
        string normalized = Normalize(dir);
        return IsEmptyOrMissing(normalized) || LooksLikeOurInstall(normalized, existing)
            ? normalized
            : Path.Combine(normalized, "Pokemon Insurgence");
    }
}
