using CommunityToolkit.Mvvm.ComponentModel;
using InsurgenceInstaller.Install;

namespace InsurgenceInstaller.ViewModels;

/// <summary>Says where the game went, lists what the player may want to fix, and can start the game.</summary>
public sealed partial class FinishedPage : WizardPage
{
    private readonly Wizard _wizard;
    private readonly InstallContext _context;

    public FinishedPage(Wizard wizard, InstallContext context)
    {
        _wizard = wizard;
        _context = context;
        BodyText = $"Pokémon Insurgence {context.Request.Release.Version} was installed in {context.Request.TargetDir}.";
        Fixes = context.Fixes;
        StartAfterInstall = true;
        NextLabel = "Finish";
        ShowCancel = false;
    }

    public override string Title => "Installation complete";

    public string BodyText { get; }

    public IReadOnlyList<string> Fixes { get; }

    public bool HasFixes => Fixes.Count > 0;

    [ObservableProperty] public partial bool StartAfterInstall { get; set; }

    public override Task<WizardPage?> NextAsync()
    {
        if (StartAfterInstall)
        {
            try
            {
                _context.Windows.LaunchGameAsUser(_context.GameExePath, _context.Request.TargetDir);
            }
            catch (Exception ex)
            {
                // The game is installed either way; a failed start must not keep the window open.
                _context.Log.Error("Could not start the game", ex);
            }
        }

        _wizard.Host.Close();
        return Task.FromResult<WizardPage?>(null);
    }
}

public enum StepState
{
    Pending,
    Active,
    Done,
    Failed,
}
