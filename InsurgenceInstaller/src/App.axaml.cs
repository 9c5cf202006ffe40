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
    public required LaunchOptions Options { get; init; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var wizard = new Wizard(Services);
            // Uninstall mode relies on TargetDir being set; the ! only suppresses the nullable
            // warning, so a null would reach UninstallConfirmPage unchecked.
            WizardPage firstPage = Options.Mode == LaunchMode.Uninstall
                ? new UninstallConfirmPage(wizard, Options.TargetDir!)
                : new WelcomePage(wizard);

            // Closing the main window ends the application, whichever wizard page is showing.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainWindowViewModel(wizard, firstPage),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
