using InsurgenceInstaller.Archive;
using InsurgenceInstaller.Download;
using InsurgenceInstaller.Logging;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Releases;

namespace InsurgenceInstaller.Install;

/// <summary>What the player chose on the options page.</summary>
public sealed record InstallRequest(string TargetDir, bool CreateDesktopShortcut, SelectedRelease Release);

/// <summary>Fraction is null while a step has no measure.</summary>
public sealed record InstallProgress(int StepIndex, double? Fraction, string Detail);

/// <summary>Everything the steps need, and what they hand each other and the finished page.</summary>
public sealed class InstallContext
{
    public required InstallRequest Request { get; init; }
    public required InstallerPaths Paths { get; init; }
    public required IWindowsIntegration Windows { get; init; }
    public required InstallLog Log { get; init; }
    public required ResumableDownloader Downloader { get; init; }
    public required GameArchiveExtractor Extractor { get; init; }
    public required string InstallerExePath { get; init; }

    /// <summary>Kept in DownloadDir under the URL's own name, so a later run resumes it.</summary>
    public string ZipPath => Path.Combine(Paths.DownloadDir, Path.GetFileName(Request.Release.DownloadUrl.LocalPath));

    public string GameExePath => Path.Combine(Request.TargetDir, "Game.exe");

    public string UninstallerPath => Path.Combine(Request.TargetDir, "Uninstall.exe");

    /// <summary>One line each for what did not go perfectly, for the finished page.</summary>
    public List<string> Fixes { get; } = [];

    /// <summary>How to take back what the run made, oldest first.</summary>
    internal List<Action> UndoActions { get; } = [];
}
