/*
 * Entry point. It parses the command line, opens a log in the temp folder, and picks
 * WindowsIntegration on Windows or WindowsStandIn elsewhere. It then builds the AppServices shared
 * by every page and starts the Avalonia desktop app with them.
 */
using Avalonia;
using InsurgenceInstaller.Archive;
using InsurgenceInstaller.Download;
using InsurgenceInstaller.Logging;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Releases;
using InsurgenceInstaller.Startup;
using InsurgenceInstaller.Stubs;
using InsurgenceInstaller.Windows;

namespace InsurgenceInstaller;

public static class Program
{
    /// <summary>
    /// Marks the main thread as a COM single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        LaunchOptions options = LaunchOptions.Parse(args);
        var log = new InstallLog(Path.Combine(Path.GetTempPath(), "PokemonInsurgenceSetup.log"));
        log.Info($"Started with '{string.Join(' ', args)}'");

        IWindowsIntegration windows;
        InstallerPaths paths;
        if (OperatingSystem.IsWindows())
        {
            windows = new WindowsIntegration();
            paths = InstallerPaths.ForWindows();
        }
        else
        {
            // Elsewhere the flow talks to the stand-in, which keeps its state in a folder of its own.
            var standIn = new WindowsStandIn(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InsurgenceInstaller", "windows-stand-in"));
            windows = standIn;
            paths = standIn.Paths;
        }

        // In uninstall mode the folder comes from the registered install rather than the command
        // line; with no entry, TargetDir becomes null.
        if (options.Mode == LaunchMode.Uninstall)
        {
            options = options with { TargetDir = windows.ReadExistingInstall()?.InstallLocation };
        }

        // One HttpClient is shared by the release manifest and the downloader.
        var http = new HttpClient();
        var services = new AppServices(
            options,
            new ReleaseManifest(http, log),
            windows,
            paths,
            log,
            new ResumableDownloader(http, log),
            new GameArchiveExtractor(log),
            Environment.ProcessPath!);

        // App has required members, so it is built by the factory rather than Configure<App>().
        AppBuilder.Configure(() => new App { Services = services, Options = options })
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}
