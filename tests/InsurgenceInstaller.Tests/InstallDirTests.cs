/*
 * Checks InstallDirValidator.Problem and Suggest, and DiskSpaceCheck.WarnBeforeDownload, using a
 * temporary folder and a WindowsStandIn whose paths lie under it.
 */
using InsurgenceInstaller.Install;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Stubs;

namespace InsurgenceInstaller.Tests;

public sealed class InstallDirTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Problem_names_folders_that_cannot_hold_the_game()
    {
        InstallerPaths paths = new WindowsStandIn(Path.Combine(_dir, "windows")).Paths;
        File.WriteAllText(Path.Combine(_dir, "file"), "");

        // A blank path, a relative path, an existing file and the desktop folder (even with a
        // trailing separator) each give a problem; the default install folder gives none.
        Assert.NotNull(InstallDirValidator.Problem("  ", paths));
        Assert.NotNull(InstallDirValidator.Problem("Games/Insurgence", paths));
        Assert.NotNull(InstallDirValidator.Problem(Path.Combine(_dir, "file"), paths));
        Assert.NotNull(InstallDirValidator.Problem(paths.DesktopDir + Path.DirectorySeparatorChar, paths));
        Assert.Null(InstallDirValidator.Problem(paths.DefaultInstallDir, paths));
    }

    [Fact]
    public void Suggest_keeps_an_empty_folder_or_our_install_and_nests_otherwise()
    {
        string full = Path.Combine(_dir, "full");
        Directory.CreateDirectory(full);
        File.WriteAllText(Path.Combine(full, "other.txt"), "");

        // A folder that does not exist is kept as given, a non-empty one gets "Pokemon Insurgence"
        // nested inside it, and the existing install's folder is kept with its trailing separator
        // dropped.
        Assert.Equal(Path.Combine(_dir, "new"), InstallDirValidator.Suggest(Path.Combine(_dir, "new"), null));
        Assert.Equal(Path.Combine(full, "Pokemon Insurgence"), InstallDirValidator.Suggest(full, null));
        Assert.Equal(full, InstallDirValidator.Suggest(full + Path.DirectorySeparatorChar, new ExistingInstall(full, "1.0")));
    }

    [Fact]
    public void Space_warning_only_when_the_drive_is_short()
    {
        Assert.Null(DiskSpaceCheck.WarnBeforeDownload(_dir, _dir, 1));
        // long.MaxValue / 4 is about 2.3 × 10^18 bytes, far more than the drive holds, so a
        // warning is expected.
        Assert.Contains("is needed", DiskSpaceCheck.WarnBeforeDownload(_dir, _dir, long.MaxValue / 4));
    }
}
