/*
 * Guards window closing: an unapproved close is cancelled and the view model is asked to confirm,
 * and the window closes again if it does; a view-model close request skips the prompt by setting
 * the approval flag first.
 */
using Avalonia.Controls;
using InsurgenceInstaller.ViewModels;

namespace InsurgenceInstaller.Views;

/// <summary>The shell window: hosts the step screens and the back/next/cancel buttons.</summary>
public partial class MainWindow : Window
{
    private bool _closeApproved;

    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.CloseRequested += () =>
                {
                    _closeApproved = true;
                    Close();
                };
            }
        };

        Closing += OnClosing;
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closeApproved || DataContext is not MainWindowViewModel viewModel)
            return;

        // Cancel before the await, because the handler returns at its first await and the close is
        // decided at that point.
        e.Cancel = true;

        if (await viewModel.ConfirmCancelAsync())
        {
            _closeApproved = true;
            Close();
        }
    }
}
