/*
 * Runs the uninstall when the page is shown and turns its result into messages for the window.
 * OnShown starts RunAsync only if no run is active and neither Outcome nor Error is set. The Retry
 * command calls RunAsync directly. RunAsync feeds the runner's progress text into Detail, sets
 * Outcome or Error, and enables Close, which shuts the wizard host.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Threading.Tasks;
using InsurgenceInstaller.Install;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Uninstall;

namespace InsurgenceInstaller.ViewModels;

/// <summary>Removes the files and registry record, then reports.</summary>
public sealed partial class UninstallProgressPage : WizardPage
{
    private readonly Wizard _wizard;
    private readonly string _targetDir;

    /// <summary>What is being removed now.</summary>
    [ObservableProperty]
    private string? _detail;

    /// <summary>
    /// Makes ConfirmCancelAsync refuse while true; the finally block clears it even after a
    /// failure, so retrying stays possible.
    /// </summary>
    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string? _error;

    /// <summary>The final message, once the uninstall has finished.</summary>
    [ObservableProperty]
    private string? _outcome;

    /// <summary>Anything that survived the uninstall.</summary>
    [ObservableProperty]
    private IReadOnlyList<string> _leftovers;

    public override string Title => "Uninstalling Pokémon Insurgence";

    public UninstallProgressPage(Wizard wizard, string targetDir)
    {
        _wizard = wizard;
        _targetDir = targetDir;
        Detail = "";
        Leftovers = [];
        CanGoNext = false;
        ShowCancel = false;
        NextLabel = "Close";
    }

    public override void OnShown()
    {
        // Showing the page again during or after a run starts nothing new; after a failure, only
        // Retry runs it again.
        if (!IsRunning && Outcome is null && Error is null)
        {
            _ = RunAsync();
        }
    }

    public override Task<WizardPage?> NextAsync()
    {
        _wizard.Host.Close();
        return Task.FromResult<WizardPage?>(null);
    }

    public override Task<bool> ConfirmCancelAsync() => Task.FromResult(!IsRunning);

    [RelayCommand]
    private Task RetryAsync() => RunAsync();

    private async Task RunAsync()
    {
        // Clears the previous failure so a retry starts with no error shown.
        Error = null;
        IsRunning = true;
        AppServices services = _wizard.Services;

        try
        {
            var runner = new UninstallRunner(services.Paths, services.Windows, services.Log);
            // Each progress report replaces Detail with the runner's latest text.
            var progress = new Progress<string>(d => Detail = d);
            UninstallResult result = await runner.RunAsync(_targetDir, progress, CancellationToken.None);

            Leftovers = result.Leftovers;
            Outcome = result.Complete
                ? "Pokémon Insurgence has been removed. Saved games in %APPDATA%\\Pokemon Insurgence were left alone."
                : "Most of the game was removed, but some files are still in use and could not be deleted. Close anything using them and run the uninstaller again, or delete the folder by hand.";
            Detail = "";
            CanGoNext = true;
        }
        catch (Exception e)
        {
            services.Log.Error("Uninstall failed", e);
            // Install, IO and permission errors show their own message, and anything else gets a
            // generic prefix. Close is enabled in either case.
            Error = e is InstallException or IOException or UnauthorizedAccessException
                ? e.Message
                : $"Something unexpected went wrong: {e.Message}";
            CanGoNext = true;
        }
        finally
        {
            IsRunning = false;
        }
    }
}
