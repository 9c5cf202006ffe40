/*
 * Code-behind that only loads the uninstall progress page's layout.
 */
using Avalonia.Controls;

namespace InsurgenceInstaller.Views;

public partial class UninstallProgressView : UserControl
{
    public UninstallProgressView()
    {
        InitializeComponent();
    }
}
