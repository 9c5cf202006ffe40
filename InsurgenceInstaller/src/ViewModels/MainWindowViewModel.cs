using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace InsurgenceInstaller.ViewModels;

/// <summary>The window's side of the wizard: shows one page at a time and runs its buttons.</summary>
public sealed partial class MainWindowViewModel : ObservableObject, IWizardHost
{
    public MainWindowViewModel(Wizard wizard, WizardPage first)
    {
        wizard.Host = this;
        CurrentStep = first;
        first.OnShown();
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    public partial WizardPage CurrentStep { get; private set; }

    /// <summary>The window closes itself on this, without asking again.</summary>
    public event Action? CloseRequested;

    public void Navigate(WizardPage page)
    {
        CurrentStep = page;
        page.OnShown();
    }

    public void Close() => CloseRequested?.Invoke();

    /// <summary>For the window's close box: the page decides, as with Cancel.</summary>
    public Task<bool> ConfirmCancelAsync() => CurrentStep.ConfirmCancelAsync();

    [RelayCommand]
    private void Back()
    {
        if (CurrentStep.Back() is { } previous)
        {
            Navigate(previous);
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private async Task NextAsync()
    {
        if (await CurrentStep.NextAsync() is { } next)
        {
            Navigate(next);
        }
    }

    private bool CanGoNext() => CurrentStep.CanGoNext;

    [RelayCommand]
    private async Task CancelAsync()
    {
        if (await ConfirmCancelAsync())
        {
            Close();
        }
    }

    /// <summary>Next follows the showing page's CanGoNext, so only that page is listened to.</summary>
    partial void OnCurrentStepChanged(WizardPage oldValue, WizardPage newValue)
    {
        // Null on the first page, whatever the generated signature says.
        if (oldValue is not null)
        {
            oldValue.PropertyChanged -= OnPageChanged;
        }

        newValue.PropertyChanged += OnPageChanged;
    }

    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WizardPage.CanGoNext))
        {
            NextCommand.NotifyCanExecuteChanged();
        }
    }
}
