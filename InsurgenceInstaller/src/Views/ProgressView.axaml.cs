using Avalonia.Controls;

namespace InsurgenceInstaller.Views;

public partial class ProgressView : UserControl
{
    public ProgressView()
    {
        // Loads the markup, whose compiled bindings expect a ProgressPage DataContext.
        InitializeComponent();
    }
}
