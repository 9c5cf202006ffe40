using InsurgenceInstaller.Archive;
using InsurgenceInstaller.Download;
using InsurgenceInstaller.Logging;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Releases;
using InsurgenceInstaller.Startup;

namespace InsurgenceInstaller;

/// <summary>What Program sets up once and the pages share.</summary>
public sealed record AppServices(
    LaunchOptions Options,
    ReleaseManifest Manifest,
    IWindowsIntegration Windows,
    InstallerPaths Paths,
    InstallLog Log,
    ResumableDownloader Downloader,
    GameArchiveExtractor Extractor,
    string InstallerExePath);
