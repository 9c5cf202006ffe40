/*
 * Defines the installer's default steps, each a function taking the shared InstallContext, a
 * callback that takes a bar fraction (null for none) and a status text, and a cancellation token.
 * Steps that change the disk or registry add undo actions to c.UndoActions when they make the
 * change. Changes the game can do without go through Try, which logs a failure and adds a
 * player-facing fix to c.Fixes instead of failing the step. RemoveAdded and the Relay adapter
 * support the unpack and download steps.
 */
using InsurgenceInstaller.Archive;
using InsurgenceInstaller.Download;
using InsurgenceInstaller.Platform;

namespace InsurgenceInstaller.Install;

public sealed partial class InstallRunner
{
    /// <summary>
    /// Order matters: UnpackAsync reads the zip that DownloadAsync writes to c.ZipPath, and the
    /// later steps work on the unpacked files in TargetDir.
    /// </summary>
    public static IReadOnlyList<InstallStep> DefaultSteps { get; } =
    [
        new("Download the game", DownloadAsync),
        new("Unpack the files", UnpackAsync),
        new("Set permissions", SetPermissions),
        new("Add the uninstaller", AddUninstaller),
        new("Create shortcuts", CreateShortcuts),
        new("Register with Windows", Register),
    ];

    private static async Task DownloadAsync(InstallContext c, Action<double?, string> report, CancellationToken cancellationToken)
    {
        // A retry notice keeps the bar where it was.
        double? fraction = null;
        // fraction is captured by the lambda and kept between reports, so a notice can reuse the
        // last known value.
        var progress = new Relay<DownloadProgress>(p =>
        {
            if (p.Notice is not null)
            {
                report(fraction, p.Notice);
                return;
            }

            // With 50 of 200 bytes received the fraction is 0.25; a null or zero total fails the
            // test and gives null, which is an indeterminate bar.
            fraction = p.TotalBytes > 0 ? (double)p.BytesReceived / p.TotalBytes : null;
            // The text names a total only when one is known.
            report(fraction, p.TotalBytes is { } total
                ? $"Downloading: {Format.Bytes(p.BytesReceived)} of {Format.Bytes(total)}"
                : $"Downloading: {Format.Bytes(p.BytesReceived)}");
        });
        await c.Downloader.DownloadAsync(c.Request.Release.DownloadUrl, c.ZipPath, progress, cancellationToken);
    }

    private static async Task UnpackAsync(InstallContext c, Action<double?, string> report, CancellationToken cancellationToken)
    {
        string target = c.Request.TargetDir;
        // A missing folder gives an empty snapshot and marks the folder itself as new, so undo may
        // delete it too.
        bool created = !Directory.Exists(target);
        // Every path already under target is recorded, so undo only removes what the unpack adds.
        HashSet<string> before = created ? [] : Directory.EnumerateFileSystemEntries(target, "*", SearchOption.AllDirectories).ToHashSet();
        // Registered first, so a cut-off unpack is taken back as well.
        c.UndoActions.Add(() => RemoveAdded(target, before, created));

        var progress = new Relay<ExtractionProgress>(p => report(p.Fraction, $"Unpacking: {Format.Bytes(p.BytesWritten)} of {Format.Bytes(p.TotalBytes)}"));
        // Extraction reads the zip that DownloadAsync left at c.ZipPath.
        await c.Extractor.ExtractAsync(c.ZipPath, target, progress, cancellationToken);
    }

    private static Task SetPermissions(InstallContext c, Action<double?, string> report, CancellationToken cancellationToken)
    {
        // Both changes are optional: a failure only adds the given text to c.Fixes, and the step
        // goes on.
        Try(c, () => c.Windows.GrantUsersModify(c.Request.TargetDir),
            $"The game may not be able to save beside itself; give the Users group Modify rights on {c.Request.TargetDir}.");
        Try(c, () => c.Windows.RemoveLegacyDepExemption(c.GameExePath),
            "An old compatibility setting for Game.exe could not be removed; if the game misbehaves, run this installer again.");
        return Task.CompletedTask;
    }

    private static Task AddUninstaller(InstallContext c, Action<double?, string> report, CancellationToken cancellationToken)
    {
        // The running installer copies itself as the uninstaller; overwrite lets a reinstall
        // replace an earlier copy.
        File.Copy(c.InstallerExePath, c.UninstallerPath, overwrite: true);
        // Unlike most changes here, these two are not wrapped in Try, so a failure fails the whole
        // step; ProtectUninstaller must run after the copy because it sets the copied file's
        // rules.
        c.Windows.ProtectUninstaller(c.UninstallerPath);
        return Task.CompletedTask;
    }

    private static Task CreateShortcuts(InstallContext c, Action<double?, string> report, CancellationToken cancellationToken)
    {
        // The Start Menu shortcut is always made; the desktop one only when the request asks for
        // it.
        AddShortcut(c, c.Paths.StartMenuShortcut, "Start Menu");
        if (c.Request.CreateDesktopShortcut)
        {
            AddShortcut(c, c.Paths.DesktopShortcut, "desktop");
        }

        return Task.CompletedTask;
    }

    private static Task Register(InstallContext c, Action<double?, string> report, CancellationToken cancellationToken)
    {
        // A reinstall keeps the entry it found, so only a new one is taken back.
        if (c.Windows.ReadExistingInstall() is null)
        {
            // Undo is added before the write, so even a partly written entry is removed.
            c.UndoActions.Add(c.Windows.RemoveUninstallEntry);
        }

        // The uninstaller path is quoted so a path with spaces stays one argument.
        var entry = new UninstallEntry("Pokémon Insurgence", c.Request.Release.Version, c.Request.TargetDir, $"\"{c.UninstallerPath}\" /uninstall");
        Try(c, () => c.Windows.WriteUninstallEntry(entry),
            $"The game is not listed in Apps & features; to remove it, run {c.UninstallerPath}.");
        return Task.CompletedTask;
    }

    private static void AddShortcut(InstallContext c, string link, string where)
    {
        // An existing shortcut is overwritten but not deleted on undo; only a link this run made
        // is taken back.
        if (!File.Exists(link))
        {
            c.UndoActions.Add(() => c.Windows.DeleteShortcut(link));
        }

        Try(c, () => c.Windows.CreateShortcut(new ShortcutSpec(link, c.GameExePath, c.Request.TargetDir, "Pokémon Insurgence")),
            $"No {where} shortcut was made; start the game from {c.GameExePath}.");
    }

    /// <summary>Makes a change the game can do without; when it fails, the player gets the fix instead.</summary>
    private static void Try(InstallContext c, Action change, string fix)
    {
        try
        {
            change();
        }
        catch (Exception ex)
        {
            // Any exception is swallowed after logging, so the caller carries on with its next
            // change.
            c.Log.Error("A step could not finish one of its changes", ex);
            c.Fixes.Add(fix);
        }
    }

    /// <summary>Removes what is in the folder now and was not before, deepest first.</summary>
    private static void RemoveAdded(string dir, HashSet<string> before, bool created)
    {
        // If the folder is already gone, there is nothing to remove.
        if (!Directory.Exists(dir))
        {
            return;
        }

        // A path is longer than its folder's, so longest first empties each folder before it is reached.
        foreach (string path in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories)
                     .Where(p => !before.Contains(p)).OrderByDescending(p => p.Length).ToList())
        {
            // A file that is new is deleted; a new folder is deleted only once it is empty, and
            // one that still holds entries is kept rather than failing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else if (!Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }

        // The target folder itself goes only if this run created it and nothing is left in it.
        if (created && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
        }
    }

    /// <summary>Reports on the reporting thread; the page's own Progress moves it to the window.</summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
