/*
 * Once Avalonia finishes initializing on a desktop lifetime, builds a wizard from the supplied
 * services and opens the main window on the uninstall confirmation page or the welcome page,
 * depending on the launch mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using InsurgenceInstaller.Startup;
using InsurgenceInstaller.ViewModels;
using InsurgenceInstaller.Views;

namespace InsurgenceInstaller;

public class App : Application
{
    public required AppServices Services { get; init; }
    /// <summary>
    /// Both properties are required, so whoever creates App must set them before framework
    /// initialization reads them.
    /// </summary>
    public required LaunchOptions Options { get; init; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var wizard = new Wizard(Services);
            // TargetDir is null when no install was found; UninstallConfirmPage tells the player so.
            WizardPage firstPage = Options.Mode == LaunchMode.Uninstall
                ? new UninstallConfirmPage(wizard, Options.TargetDir)
                : new WelcomePage(wizard);

            // Closing the main window ends the process.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(wizard, firstPage),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
