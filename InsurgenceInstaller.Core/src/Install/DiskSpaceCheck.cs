namespace InsurgenceInstaller.Install;

public static class DiskSpaceCheck
{
    /// <summary>
    /// Warns when the download's drive lacks room for the zip, or the target's drive lacks as much
    /// again for the unpacked game; one drive holding both needs both. Null when there is room.
    /// </summary>
    public static string? WarnBeforeDownload(string target, string downloadDir, long size)
    {
        try
        {
            DriveInfo download = DriveOf(downloadDir);
            DriveInfo install = DriveOf(target);
            bool shared = download.Name == install.Name;
            return Short(download, shared ? 2 * size : size) ?? (shared ? null : Short(install, size));
        }
        catch (IOException)
        {
            // A drive that isn't there has no space to measure; the install reports it when it gets there.
            return null;
        }
    }

    private static DriveInfo DriveOf(string path) => new(Path.GetPathRoot(Path.GetFullPath(path))!);

    private static string? Short(DriveInfo drive, long needed) => drive.AvailableFreeSpace >= needed
        ? null
        : $"{Format.Bytes(needed)} is needed on {drive.Name}, but only {Format.Bytes(drive.AvailableFreeSpace)} is free.";
}
