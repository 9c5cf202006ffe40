/*
 * Runs InstallRunner with its default steps against FakeSite and WindowsStandIn, then checks the
 * files, shortcuts, uninstall entry and the fixes the run records. Further tests cover a retry
 * that resumes at the failed step, undo after a failure, and UninstallRunner removing a finished
 * install. Context builds a fresh InstallContext on the same target folder each time. The served
 * zip holds both entries under an "Insurgence" top folder.
 */
using InsurgenceInstaller.Archive;
using InsurgenceInstaller.Download;
using InsurgenceInstaller.Install;
using InsurgenceInstaller.Logging;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Releases;
using InsurgenceInstaller.Stubs;
using InsurgenceInstaller.Uninstall;

namespace InsurgenceInstaller.Tests;

public sealed class InstallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeSite _site = new();
    private readonly WindowsStandIn _windows;
    private readonly string _target;

    public InstallTests()
    {
        _windows = new WindowsStandIn(Path.Combine(_dir, "windows"));
        _target = Path.Combine(_windows.Paths.ProgramFilesDir, "Game");
        _site.Files["/game.zip"] = ArchiveTests.Zip(("Insurgence/Game.exe", "exe"), ("Insurgence/Data/map.dat", "map"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Built as ProgressPage builds it.</summary>
    private InstallContext Context(bool desktop)
    {
        var log = new InstallLog(Path.Combine(_dir, "install.log"));
        string installer = Path.Combine(_dir, "setup.exe");
        // Writing known text lets the tests check that Uninstall.exe is a copy of this file.
        File.WriteAllText(installer, "installer");
        return new InstallContext
        {
            Request = new InstallRequest(_target, desktop, new SelectedRelease("1.2", new Uri("http://site.test/game.zip"))),
            Paths = _windows.Paths,
            Windows = _windows,
            Log = log,
            Downloader = new ResumableDownloader(_site.Client(), log),
            Extractor = new GameArchiveExtractor(log),
            InstallerExePath = installer,
        };
    }

    /// <summary>
    /// Progress reports are thrown away, since these tests only look at results.
    /// </summary>
    private static readonly IProgress<InstallProgress> Quiet = new SyncProgress<InstallProgress>(_ => { });

    [Fact]
    public async Task Default_steps_install_the_game()
    {
        InstallContext context = Context(desktop: false);
        var runner = new InstallRunner(InstallRunner.DefaultSteps);

        await runner.RunAsync(context, Quiet, CancellationToken.None);

        Assert.True(runner.IsFinished);
        // map.dat lands under the target's Data folder, without the zip's "Insurgence" top folder.
        Assert.Equal("map", File.ReadAllText(Path.Combine(_target, "Data", "map.dat")));
        Assert.Equal("installer", File.ReadAllText(Path.Combine(_target, "Uninstall.exe")));
        Assert.Equal(context.GameExePath, File.ReadAllText(_windows.Paths.StartMenuShortcut));
        Assert.False(File.Exists(_windows.Paths.DesktopShortcut));
        Assert.Equal(new ExistingInstall(_target, "1.2"), _windows.ReadExistingInstall());
        Assert.Empty(context.Fixes);
    }

    [Fact]
    public async Task Shortcut_that_cannot_be_made_becomes_a_fix()
    {
        // A file at the Start Menu folder path makes the shortcut step fail. The run is still
        // expected to finish, with one fix that mentions the Start Menu.
        File.WriteAllText(_windows.Paths.StartMenuDir, "a file in the way");
        InstallContext context = Context(desktop: false);
        var runner = new InstallRunner(InstallRunner.DefaultSteps);

        await runner.RunAsync(context, Quiet, CancellationToken.None);

        Assert.True(runner.IsFinished);
        Assert.Contains("Start Menu", Assert.Single(context.Fixes));
    }

    [Fact]
    public async Task Failed_run_is_retried_from_the_failed_step()
    {
        int calls = 0;
        // The extra step throws only on its first call, because ++calls is 1 only then, so the
        // second run can get past it.
        var runner = new InstallRunner([.. InstallRunner.DefaultSteps, new("Flaky", (_, _, _) => ++calls == 1 ? throw new IOException("busy") : Task.CompletedTask)]);
        InstallContext context = Context(desktop: true);

        await Assert.ThrowsAsync<IOException>(() => runner.RunAsync(context, Quiet, CancellationToken.None));
        // LastFailedStep must point at the appended step, so the second run starts there instead
        // of at the beginning.
        Assert.Equal(6, runner.LastFailedStep);
        await runner.RunAsync(context, Quiet, CancellationToken.None);

        Assert.True(runner.IsFinished);
        // A single request to FakeSite shows the second run did not download the game again.
        Assert.Single(_site.Requests);
        Assert.True(File.Exists(_windows.Paths.DesktopShortcut));
    }

    [Fact]
    public async Task Undo_removes_what_the_run_made_and_keeps_the_download_and_earlier_files()
    {
        // A file put in the target before the run is expected to survive undo, while everything
        // the run added is removed.
        Directory.CreateDirectory(_target);
        File.WriteAllText(Path.Combine(_target, "notes.txt"), "mine");
        var runner = new InstallRunner([.. InstallRunner.DefaultSteps, new("Fail", (_, _, _) => throw new IOException("disk full"))]);
        InstallContext context = Context(desktop: true);

        await Assert.ThrowsAsync<IOException>(() => runner.RunAsync(context, Quiet, CancellationToken.None));
        await runner.UndoAsync(context);

        Assert.Equal(["notes.txt"], Directory.EnumerateFileSystemEntries(_target).Select(Path.GetFileName));
        Assert.False(File.Exists(_windows.Paths.StartMenuShortcut));
        Assert.False(File.Exists(_windows.Paths.DesktopShortcut));
        Assert.Null(_windows.ReadExistingInstall());
        // Undo removes the installed files, shortcuts and entry, but the downloaded zip is
        // expected to remain.
        Assert.True(File.Exists(context.ZipPath));
    }

    [Fact]
    public async Task Uninstall_removes_files_shortcuts_and_entry()
    {
        InstallContext context = Context(desktop: true);
        await new InstallRunner(InstallRunner.DefaultSteps).RunAsync(context, Quiet, CancellationToken.None);
        var reports = new List<string>();

        // UninstallRunner reports removed paths through progress; the reports are expected to
        // include Data/map.dat relative to the target.
        UninstallResult result = await new UninstallRunner(_windows.Paths, _windows, context.Log)
            .RunAsync(_target, new SyncProgress<string>(reports.Add), CancellationToken.None);

        Assert.True(result.Complete);
        Assert.False(Directory.Exists(_target));
        Assert.False(File.Exists(_windows.Paths.StartMenuShortcut));
        Assert.False(File.Exists(_windows.Paths.DesktopShortcut));
        Assert.Null(_windows.ReadExistingInstall());
        Assert.Contains(Path.Combine("Data", "map.dat"), string.Join("\n", reports));
    }
}
