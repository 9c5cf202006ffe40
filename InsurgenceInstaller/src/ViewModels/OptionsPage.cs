/*
 * This code drives the install wizard's pages, from choosing a folder through running the install
 * to confirming an uninstall. OptionsPage checks the chosen folder each time it changes and shows
 * why it can't be used, whether an earlier install will be replaced, and whether disk space is
 * low. On Next it stores an InstallRequest on the shared Wizard. ProgressPage reads that request
 * to build an InstallContext, then runs the runner's steps, mirroring progress into a checklist of
 * StepItem entries. It also handles retry, cancel and undo. UninstallConfirmPage only moves on
 * when there is a folder to remove.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InsurgenceInstaller.Install;
using InsurgenceInstaller.Platform;

namespace InsurgenceInstaller.ViewModels;

/// <summary>Asks where the game goes, and warns about a cramped disk or an install already there.</summary>
public sealed partial class OptionsPage : WizardPage
{
    private readonly Wizard _wizard;

    public OptionsPage(Wizard wizard)
    {
        _wizard = wizard;
        CanGoBack = true;
        CreateDesktopShortcut = true;
        // The folder comes from an explicit option first, then an install already on the machine,
        // then the platform default. A non-null value here goes through OnInstallDirChanged, so
        // Validate fills Problem and the notices before the page is shown.
        InstallDir = wizard.Services.Options.InstallDir ?? wizard.Existing?.InstallLocation ?? wizard.Services.Paths.DefaultInstallDir;
    }

    public override string Title => "Choose where to install";

    /// <summary>Where the game will be installed.</summary>
    [ObservableProperty] public partial string? InstallDir { get; set; }

    /// <summary>Whether to add a shortcut on the desktop.</summary>
    [ObservableProperty] public partial bool CreateDesktopShortcut { get; set; }

    /// <summary>Why the chosen folder can't be used, or null.</summary>
    [ObservableProperty] public partial string? Problem { get; set; }

    /// <summary>Something to tell the player that doesn't stop the install, such as an existing install.</summary>
    [ObservableProperty] public partial string? Notice { get; set; }

    /// <summary>A low-space warning, kept separate so changing the path refreshes it.</summary>
    [ObservableProperty] public partial string? SpaceWarning { get; set; }

    public override WizardPage Back() => _wizard.Welcome;

    public override Task<WizardPage?> NextAsync()
    {
        // Suggest can return a different folder than the one typed, which Validate reports in
        // Notice. The request uses that result, not InstallDir itself.
        string target = InstallDirValidator.Suggest(InstallDir!, _wizard.Existing);
        _wizard.Request = new InstallRequest(target, CreateDesktopShortcut, _wizard.Release);

        // The request must be stored on the Wizard first, because ProgressPage's constructor reads
        // wizard.Request and throws if it is still null.
        return Task.FromResult<WizardPage?>(new ProgressPage(_wizard));
    }

    partial void OnInstallDirChanged(string? value) => Validate();

    private void Validate()
    {
        InstallerPaths paths = _wizard.Services.Paths;
        Problem = InstallDirValidator.Problem(InstallDir, paths);
        CanGoNext = Problem is null;
        if (Problem is not null)
        {
            Notice = null;
            SpaceWarning = null;
            // The label is reset so that a folder which earlier read as "Reinstall" doesn't keep
            // that label while it is invalid.
            NextLabel = "Install";
            return;
        }

        string target = InstallDirValidator.Suggest(InstallDir!, _wizard.Existing);
        // Reinstall is offered only when the target looks like an earlier install and actually has
        // content; an empty or missing folder is treated as a fresh install.
        bool existing = InstallDirValidator.LooksLikeOurInstall(target, _wizard.Existing) && !InstallDirValidator.IsEmptyOrMissing(target);
        NextLabel = existing ? "Reinstall" : "Install";
        // There are three cases: replacing an earlier install; a target that differs from the
        // normalized typed path (compared ignoring case), for example a non-empty folder, so the
        // game goes elsewhere; and no notice at all.
        Notice = existing
            ? "A previous installation was found here. Its files will be replaced; saved games are stored elsewhere and stay untouched."
            : !string.Equals(target, InstallDirValidator.Normalize(InstallDir!), StringComparison.OrdinalIgnoreCase)
                ? $"That folder is not empty, so the game will be placed in {target}."
                : null;

        // Space is checked only when the download size is known, and both the target and the
        // download folder are passed in. An unknown size clears the warning.
        SpaceWarning = _wizard.DownloadSize is { } size
            ? DiskSpaceCheck.WarnBeforeDownload(target, paths.DownloadDir, size)
            : null;
    }
}

/// <summary>The progress screen: downloading and installing take time, and failures are expected.</summary>
public sealed partial class ProgressPage : WizardPage
{
    private readonly Wizard _wizard;
    private readonly InstallRunner _runner;
    private readonly InstallContext _context;
    /// <summary>
    /// This isn't readonly because RunAsync replaces it after a cancellation, so a retry doesn't
    /// start with an already-cancelled token.
    /// </summary>
    private CancellationTokenSource _cancellation = new CancellationTokenSource();

    public ProgressPage(Wizard wizard)
    {
        _wizard = wizard;
        AppServices services = wizard.Services;
        // One context is built and shared by every run, retry and undo, so UndoAsync works on the
        // same request and paths the run used.
        _context = new InstallContext
        {
            Request = wizard.Request ?? throw new InvalidOperationException("The install options were not chosen yet."),
            Paths = services.Paths,
            Windows = services.Windows,
            Log = services.Log,
            Downloader = services.Downloader,
            Extractor = services.Extractor,
            InstallerExePath = services.InstallerExePath,
        };
        _runner = new InstallRunner(InstallRunner.DefaultSteps);
        // There is one entry per runner step, in the same order, so Steps[i] matches step index i
        // in progress reports, LastFailedStep and CompletedSteps.
        Steps = new ObservableCollection<StepItem>(_runner.Steps.Select(s => new StepItem(s.Title)));
        Detail = "";
        IsIndeterminate = true;
        CanGoBack = false;
        CanGoNext = false;
    }

    public override string Title => "Installing Pokémon Insurgence";

    /// <summary>The steps, shown as a checklist.</summary>
    public ObservableCollection<StepItem> Steps { get; }

    /// <summary>A one-line status under the bar.</summary>
    [ObservableProperty] public partial string Detail { get; set; }

    /// <summary>0..1, or not moving at all while a step has no measure.</summary>
    [ObservableProperty] public partial double Fraction { get; set; }

    [ObservableProperty] public partial bool IsIndeterminate { get; set; }

    /// <summary>True while a step is actually working.</summary>
    [ObservableProperty] public partial bool IsRunning { get; set; }

    /// <summary>What failed, in plain words.</summary>
    [ObservableProperty] public partial string? Error { get; set; }

    /// <summary>Whether the cancel prompt is open.</summary>
    [ObservableProperty] public partial bool ConfirmingCancel { get; set; }

    /// <summary>
    /// This is true only when the log has a file path to open.
    /// </summary>
    public bool HasLog => _wizard.Services.Log.Path is not null;

    public override void OnShown()
    {
        // The run starts only on first display, not while running, after a failure (Retry restarts
        // it then), or once the runner has finished.
        if (!IsRunning && Error is null && !_runner.IsFinished)
        {
            // The task is discarded; RunAsync reports failures through Error instead.
            _ = RunAsync();
        }
    }

    /// <summary>
    /// It returns false either way. While a step runs it opens the cancel prompt; otherwise
    /// AbortAsync undoes partial work and closes the host itself.
    /// </summary>
    public override async Task<bool> ConfirmCancelAsync()
    {
        if (IsRunning)
        {
            ConfirmingCancel = true;
            return false;
        }

        await AbortAsync();
        return false;
    }

    [RelayCommand] private Task RetryAsync() => RunAsync();

    [RelayCommand] private void KeepGoing() => ConfirmingCancel = false;

    [RelayCommand]
    private void StopInstalling()
    {
        ConfirmingCancel = false;
        // If the running step observes the token and throws OperationCanceledException, RunAsync
        // catches it and undoes the install.
        _cancellation.Cancel();
    }

    [RelayCommand]
    private async Task AbortAsync()
    {
        Error = null;
        Detail = "Removing what was installed so far...";
        // The undo is awaited before closing so that files installed so far are removed.
        await _runner.UndoAsync(_context);
        _wizard.Host.Close();
    }

    [RelayCommand]
    private void OpenLog()
    {
        string? path = _wizard.Services.Log.Path;
        if (path is null)
        {
            return;
        }

        try
        {
            using System.Diagnostics.Process? opened = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.IOException)
        {
            // If no program can open it, the path is shown in the status line instead.
            Detail = $"The log is at {path}";
        }
    }

    private async Task RunAsync()
    {
        Error = null;
        IsRunning = true;
        // A cancelled source can't be reset, so a new one is made before retrying.
        if (_cancellation.IsCancellationRequested)
        {
            _cancellation = new CancellationTokenSource();
        }

        // Progress<T> captures the current synchronization context, so OnProgress runs on the
        // thread that started RunAsync.
        Progress<InstallProgress> progress = new(OnProgress);
        try
        {
            await _runner.RunAsync(_context, progress, _cancellation.Token);
            // Every step is marked done, since the last progress report may have left the final
            // step Active.
            foreach (StepItem step in Steps)
            {
                step.State = StepState.Done;
            }

            _wizard.Host.Navigate(new FinishedPage(_wizard, _context));
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            _context.Log.Info("Install cancelled by the user");
            IsRunning = false;
            await AbortAsync();
        }
        catch (Exception ex)
        {
            // The failed step is the runner's recorded failing step, or else the first uncompleted
            // one. For example, with 2 completed and none recorded, Steps[2] is marked.
            StepItem failed = Steps[_runner.LastFailedStep ?? _runner.CompletedSteps];
            _context.Log.Error($"Step '{failed.Title}' failed", ex);
            failed.State = StepState.Failed;
            // Error stays set, so OnShown won't restart the run; only Retry does.
            Error = Describe(ex);
        }
        finally
        {
            IsRunning = false;
        }
    }

    private void OnProgress(InstallProgress progress)
    {
        for (int i = 0; i < Steps.Count; i++)
        {
            // For example, with StepIndex 2 of five steps, entries 0 and 1 are Done, 2 is Active,
            // and 3 and 4 are Pending.
            Steps[i].State = i < progress.StepIndex ? StepState.Done : i == progress.StepIndex ? StepState.Active : StepState.Pending;
        }

        // A null fraction means the step has no measure: the bar turns indeterminate and Fraction
        // falls back to 0.
        IsIndeterminate = progress.Fraction is null;
        Fraction = progress.Fraction ?? 0;
        Detail = progress.Detail;
    }

    /// <summary>A message a player can act on.</summary>
    private static string Describe(Exception ex) => ex switch
    {
        // These already say what failed and where, in words meant for the player.
        InstallException or IOException or HttpRequestException or UnauthorizedAccessException => ex.Message,
        _ => "Something unexpected went wrong: " + ex.Message,
    };
}

/// <summary>One entry in the checklist.</summary>
public sealed partial class StepItem : ObservableObject
{
    public StepItem(string title) => Title = title;

    public string Title { get; }

    /// <summary>
    /// Changing State also raises change notifications for Glyph, IsActive and IsPending, which are
    /// computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph), nameof(IsActive), nameof(IsPending))]
    public partial StepState State { get; set; }

    /// <summary>The mark before the title, as a Unicode mark rather than a font icon.</summary>
    public string Glyph => State switch
    {
        StepState.Done => "✓",
        StepState.Failed => "✕",
        StepState.Active => "▸",
        _ => "",
    };

    public bool IsActive => State == StepState.Active;

    public bool IsPending => State == StepState.Pending;
}

/// <summary>Confirms the uninstall before deleting anything.</summary>
public sealed class UninstallConfirmPage : WizardPage
{
    private readonly Wizard _wizard;
    private readonly string? _targetDir;

    public UninstallConfirmPage(Wizard wizard, string? targetDir)
    {
        _wizard = wizard;
        // A blank or whitespace-only path counts as no install, which disables Uninstall and
        // switches the message.
        _targetDir = string.IsNullOrWhiteSpace(targetDir) ? null : targetDir;
        NextLabel = "Uninstall";
        CanGoNext = _targetDir is not null;
        Message = _targetDir is null
            ? "No installation of Pokémon Insurgence was found on this computer."
            : $"This removes Pokémon Insurgence from {_targetDir}, along with its shortcuts and its entry in Apps & features.";
    }

    public override string Title => "Uninstall Pokémon Insurgence";

    /// <summary>What will be removed.</summary>
    public string Message { get; }

    public bool CanUninstall => _targetDir is not null;

    /// <summary>
    /// Nothing is deleted here; the folder is handed to the uninstall progress page.
    /// </summary>
    public override Task<WizardPage?> NextAsync() => Task.FromResult<WizardPage?>(new UninstallProgressPage(_wizard, _targetDir));
}
