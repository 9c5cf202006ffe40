using InsurgenceInstaller.Logging;
using InsurgenceInstaller.Platform;

namespace InsurgenceInstaller.Uninstall;

/// <summary>Complete is false when something beside the running uninstaller had to stay until the next restart.</summary>
public sealed record UninstallResult(bool Complete, IReadOnlyList<string> Leftovers);

/// <summary>Removes the shortcuts, the game's folder and the uninstall entry. Saved games live elsewhere.</summary>
public sealed class UninstallRunner
{
    private readonly InstallerPaths _paths;
    private readonly IWindowsIntegration _windows;
    private readonly InstallLog _log;

    public UninstallRunner(InstallerPaths paths, IWindowsIntegration windows, InstallLog log)
    {
        _paths = paths;
        _windows = windows;
        _log = log;
    }

    public Task<UninstallResult> RunAsync(string targetDir, IProgress<string> progress, CancellationToken cancellationToken) =>
        Task.Run(() => Run(targetDir, progress, cancellationToken), cancellationToken);

    private UninstallResult Run(string targetDir, IProgress<string> progress, CancellationToken cancellationToken)
    {
        _log.Info($"Uninstalling from {targetDir}");
        progress.Report("Removing shortcuts...");
        _windows.DeleteShortcut(_paths.StartMenuShortcut);
        _windows.DeleteShortcut(_paths.DesktopShortcut);

        // What can't be deleted now is a leftover, and goes at the next restart.
        List<string> leftovers = [];
        void Delete(string path, Action<string> delete)
        {
            try
            {
                delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log.Warn($"Could not delete {path}: {ex.Message}");
                leftovers.Add(path);
                _windows.ScheduleDeleteOnReboot(path);
            }
        }

        if (Directory.Exists(targetDir))
        {
            // The running uninstaller can't delete itself; Windows removes it at the next restart.
            string? self = Environment.ProcessPath;
            foreach (string file in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories).ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report($"Removing {Path.GetRelativePath(targetDir, file)}");
                if (string.Equals(Path.GetFullPath(file), self, StringComparison.OrdinalIgnoreCase))
                {
                    _windows.ScheduleDeleteOnReboot(file);
                    continue;
                }

                Delete(file, File.Delete);
            }

            // Deepest first; a folder still holding what must wait goes at the next restart too.
            foreach (string dir in Directory.EnumerateDirectories(targetDir, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length).Append(targetDir).ToList())
            {
                if (Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    _windows.ScheduleDeleteOnReboot(dir);
                }
                else
                {
                    Delete(dir, Directory.Delete);
                }
            }
        }

        progress.Report("Removing the entry in Apps & features...");
        _windows.RemoveUninstallEntry();
        _log.Info(leftovers.Count == 0 ? "Uninstall complete" : $"Uninstall left {leftovers.Count} items until the next restart");
        return new UninstallResult(leftovers.Count == 0, leftovers);
    }
}
