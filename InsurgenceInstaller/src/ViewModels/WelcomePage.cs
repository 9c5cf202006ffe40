using CommunityToolkit.Mvvm.ComponentModel;
using InsurgenceInstaller.Install;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Releases;

namespace InsurgenceInstaller.ViewModels;

/// <summary>
/// The first page: reads the release list, picks the version to install, and shows
/// the download size. If the list cannot be read the built-in release is used
/// instead — the installer should not refuse to run because of a network timeout.
/// </summary>
public sealed partial class WelcomePage : WizardPage
{
    private readonly Wizard _wizard;
    /// <summary>
    /// Guards against a second release lookup if the page is shown again after Back.
    /// </summary>
    private bool _started;

    [ObservableProperty]
    private string? _status;

    /// <summary>True while the release list is being read.</summary>
    [ObservableProperty]
    private bool _isChecking;

    /// <summary>What is already installed, when there is something to replace.</summary>
    [ObservableProperty]
    private string? _existingInstallText;

    public override string Title => "Welcome";

    public WelcomePage(Wizard wizard)
    {
        _wizard = wizard;
        // Registers itself so later pages can return to this instance instead of building a new
        // one and repeating the checks.
        wizard.Welcome = this;
        Status = "Checking for the latest version...";
        IsChecking = true;
        CanGoNext = false;
    }

    public override void OnShown()
    {
        if (!_started)
        {
            _started = true;
            _ = ResolveReleaseAsync();
        }
    }

    public override Task<WizardPage?> NextAsync() => Task.FromResult<WizardPage?>(new OptionsPage(_wizard));

    private async Task ResolveReleaseAsync()
    {
        AppServices services = _wizard.Services;
        string source = services.Options.ManifestSource ?? "https://game-site.example/releases/releases.json";

        IReadOnlyList<ReleaseEntry>? entries = await services.Manifest.LoadAsync(source, CancellationToken.None);
        // A null list means the read failed; a list with no usable entry gives a null choice. Both
        // fall back, but the status tells them apart.
        SelectedRelease? chosen = entries is null ? null : ReleaseSelector.Select(entries);

        if (chosen is null)
        {
            // Set again even though the wizard starts with it, so a second run after a real
            // release cannot leave the old one in place.
            _wizard.Release = DefaultRelease.Value;
            Status = entries is null
                ? $"The release list at game-site.example could not be read, so the built-in version {DefaultRelease.Value.Version} will be installed."
                : $"The release list at game-site.example has no version this installer can set up, so the built-in version {DefaultRelease.Value.Version} will be installed.";
        }
        else
        {
            _wizard.Release = chosen;
            Status = $"Latest version: {chosen.Version}";
        }

        // Probed against whichever release was chosen, fallback included. Null means no size is
        // known, and the status then shows none.
        _wizard.DownloadSize = await services.Manifest.ProbeSizeAsync(_wizard.Release.DownloadUrl, CancellationToken.None);
        if (_wizard.DownloadSize is long size)
        {
            Status += $"  ({Format.Bytes(size)} download)";
        }

        _wizard.Existing = services.Windows.ReadExistingInstall();
        if (_wizard.Existing is ExistingInstall existing)
        {
            ExistingInstallText = $"Version {existing.Version ?? "unknown"} is already installed in {existing.InstallLocation}. Continuing will replace it; saved games are not affected.";
        }

        IsChecking = false;
        // Next is enabled only after release, size and existing install are all set, because the
        // options page reads them from the wizard.
        CanGoNext = true;
    }
}
