using InsurgenceInstaller.Install;
using InsurgenceInstaller.Platform;
using InsurgenceInstaller.Releases;

namespace InsurgenceInstaller.ViewModels;

/// <summary>
/// The window showing the wizard. Separate from the pages so a page never needs
/// to know whether it is running in a window (design time, tests).
/// </summary>
public interface IWizardHost
{
    void Navigate(WizardPage page);
    void Close();
}

/// <summary>
/// The state that lives across the whole run, plus navigation. Nothing here knows
/// about which page is showing; each page produces the next one.
/// </summary>
public sealed class Wizard
{
    public Wizard(AppServices services)
    {
        Services = services;
        // A do-nothing host is used until the window sets the real one, so pages can call Navigate
        // and Close at design time or in tests without null checks.
        Host = NoHost.Instance;
        // Starts from the fallback so Release is never null, even before the welcome page has
        // finished.
        Release = DefaultRelease.Value;
    }

    public AppServices Services { get; }

    /// <summary>Set by the window once it exists; pages navigate through it.</summary>
    public IWizardHost Host { get; set; }

    /// <summary>What will be installed. Starts as the fallback until the welcome page resolves the real one.</summary>
    public SelectedRelease Release { get; set; }

    /// <summary>Bytes to download, when the server would say.</summary>
    public long? DownloadSize { get; set; }

    /// <summary>The registry record already on the machine, when there is one.</summary>
    public ExistingInstall? Existing { get; set; }

    /// <summary>What the install will do.</summary>
    public InstallRequest? Request { get; set; }

    /// <summary>The first page.</summary>
    public WelcomePage? Welcome { get; set; }

    /// <summary>
    /// Stateless, so one shared instance does for every wizard.
    /// </summary>
    private sealed class NoHost : IWizardHost
    {
        public static NoHost Instance { get; } = new();

        public void Navigate(WizardPage page)
        {
        }

        public void Close()
        {
        }
    }
}

/// <summary>
/// One page of the wizard. A page decides its own next page, so the flow can branch
/// (uninstall versus install) without a central table that every page has to know about.
/// </summary>
public abstract partial class WizardPage : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>Heading shown above the page.</summary>
    public abstract string Title { get; }

    /// <summary>Whether Back does anything.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _canGoBack;

    /// <summary>Whether the user may continue — false until this page's prerequisites hold.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _canGoNext = true;

    /// <summary>Label for the forward button: "Install", "Close", and so on vary by page.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _nextLabel = "Next";

    /// <summary>
    /// Whether Cancel is offered at all. False once work cannot be interrupted cleanly,
    /// so the button disappears rather than stalling on pages where cancelling is not
    /// a defined operation.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _showCancel = true;

    /// <summary>Called when the page becomes visible, so async work can start then rather than at construction.</summary>
    public virtual void OnShown()
    {
    }

    /// <summary>The page before this one, or null when Back should do nothing.</summary>
    public virtual WizardPage? Back() => null;

    /// <summary>The page after this one, or null when there is none.</summary>
    public virtual Task<WizardPage?> NextAsync() => Task.FromResult<WizardPage?>(null);

    /// <summary>Whether an in-progress operation may be abandoned. Defaults to yes.</summary>
    public virtual Task<bool> ConfirmCancelAsync() => Task.FromResult(true);
}
