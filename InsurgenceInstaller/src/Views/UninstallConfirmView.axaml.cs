/*
 * Code-behind that only loads the uninstall confirmation page's layout.
 */
using Avalonia.Controls;

namespace InsurgenceInstaller.Views;

public partial class UninstallConfirmView : UserControl
{
    public UninstallConfirmView()
    {
        InitializeComponent();
    }
}
