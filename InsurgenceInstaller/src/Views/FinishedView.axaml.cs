using Avalonia.Controls;

namespace InsurgenceInstaller.Views;

public partial class FinishedView : UserControl
{
    public FinishedView()
    {
        // Loads the XAML layout, whose compiled bindings expect a FinishedPage DataContext.
        InitializeComponent();
    }
}
