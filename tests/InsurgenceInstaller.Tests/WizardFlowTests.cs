/*
 * Drives MainWindowViewModel through the install and uninstall flows, with real services over
 * FakeSite and WindowsStandIn, and checks how LaunchOptions.Parse reads arguments. Window builds a
 * Wizard on these services and sets _closed when the window asks to close. Until polls for
 * conditions that pages reach in the background.
 */
using System.Text;
using InsurgenceInstaller.Archive;
using InsurgenceInstaller.Download;
using InsurgenceInstaller.Logging;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Releases;
using InsurgenceInstaller.Startup;
using InsurgenceInstaller.Stubs;
using InsurgenceInstaller.ViewModels;

namespace InsurgenceInstaller.Tests;

/// <summary>Both flows through the window's view-model and the pages, joined as App joins them.</summary>
public sealed class WizardFlowTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeSite _site = new();
    private readonly WindowsStandIn _windows;
    private bool _closed;

    public WizardFlowTests() => _windows = new WindowsStandIn(Path.Combine(_dir, "windows"));

    public void Dispose() => Directory.Delete(_dir, true);

    private MainWindowViewModel Window(LaunchOptions options, Func<Wizard, WizardPage> first)
    {
        var log = new InstallLog(null);
        HttpClient http = _site.Client();
        string installer = Path.Combine(_dir, "setup.exe");
        File.WriteAllText(installer, "installer");
        var wizard = new Wizard(new AppServices(options, new ReleaseManifest(http, log), _windows, _windows.Paths, log,
            new ResumableDownloader(http, log), new GameArchiveExtractor(log), installer));
        var window = new MainWindowViewModel(wizard, first(wizard));
        window.CloseRequested += () => _closed = true;
        return window;
    }

    /// <summary>
    /// Polls up to 500 times, 20 ms apart (about 10 seconds), then asserts, so a stalled flow fails
    /// instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        Assert.True(condition());
    }

    [Fact]
    public async Task Install_flow_reaches_the_finished_page_and_starts_the_game()
    {
        _site.Files["/releases.json"] = Encoding.UTF8.GetBytes("""[{ "version": "1.3", "url": "http://site.test/game.zip" }]""");
        _site.Files["/game.zip"] = ArchiveTests.Zip(("Game/Game.exe", "exe"));
        MainWindowViewModel window = Window(new LaunchOptions(LaunchMode.Install, null, null, "http://site.test/releases.json"), w => new WelcomePage(w));

        // Next is polled, not run at once, because on the welcome page it becomes runnable only
        // later.
        await Until(() => window.NextCommand.CanExecute(null));
        await window.NextCommand.ExecuteAsync(null);
        var options = Assert.IsType<OptionsPage>(window.CurrentStep);
        Assert.Equal(_windows.Paths.DefaultInstallDir, options.InstallDir);
        // A blank folder must disable Next; putting the default back enables it again.
        options.InstallDir = " ";
        Assert.False(window.NextCommand.CanExecute(null));
        options.InstallDir = _windows.Paths.DefaultInstallDir;
        options.CreateDesktopShortcut = false;
        await window.NextCommand.ExecuteAsync(null);
        // The install runs in the background, so the test waits for the finished page.
        await Until(() => window.CurrentStep is FinishedPage);
        // Next on the finished page closes the window and, as the journal check shows, starts the
        // game through LaunchGameAsUser.
        await window.NextCommand.ExecuteAsync(null);

        Assert.True(_closed);
        Assert.True(File.Exists(Path.Combine(_windows.Paths.DefaultInstallDir, "Game.exe")));
        Assert.Equal(new ExistingInstall(_windows.Paths.DefaultInstallDir, "1.3"), _windows.ReadExistingInstall());
        Assert.Contains("LaunchGameAsUser", File.ReadAllText(_windows.JournalPath));
    }

    [Fact]
    public async Task Uninstall_flow_removes_the_install_and_closes()
    {
        string target = _windows.Paths.DefaultInstallDir;
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "Game.exe"), "exe");
        _windows.CreateShortcut(new ShortcutSpec(_windows.Paths.StartMenuShortcut, Path.Combine(target, "Game.exe"), target, "game"));
        _windows.WriteUninstallEntry(new UninstallEntry("game", "1.3", target, "uninstall"));
        MainWindowViewModel window = Window(
            new LaunchOptions(LaunchMode.Uninstall, _windows.ReadExistingInstall()?.InstallLocation, null, null),
            w => new UninstallConfirmPage(w, w.Services.Options.TargetDir));

        await window.NextCommand.ExecuteAsync(null);
        var page = Assert.IsType<UninstallProgressPage>(window.CurrentStep);
        // Waits until the page has either an outcome or an error, then requires that there is no
        // error.
        await Until(() => page.Outcome is not null || page.Error is not null);
        Assert.Null(page.Error);
        await window.NextCommand.ExecuteAsync(null);

        Assert.True(_closed);
        Assert.False(Directory.Exists(target));
        Assert.False(File.Exists(_windows.Paths.StartMenuShortcut));
        Assert.Null(_windows.ReadExistingInstall());
    }

    [Fact]
    public void Arguments_are_parsed_into_launch_options()
    {
        Assert.Equal(new LaunchOptions(LaunchMode.Install, null, null, null), LaunchOptions.Parse([]));
        // "/UNINSTALL" in capitals still selects uninstall. The trailing empty "/dir=" leaves the
        // earlier D:\Games value in place.
        Assert.Equal(
            new LaunchOptions(LaunchMode.Uninstall, null, @"D:\Games", "http://127.0.0.1:8000/releases.json"),
            LaunchOptions.Parse(["/UNINSTALL", @"/dir=D:\Games", "/manifest=http://127.0.0.1:8000/releases.json", "/dir="]));
    }
}
