/*
 * Code-behind that only loads the welcome page's layout.
 */
using Avalonia.Controls;

namespace InsurgenceInstaller.Views;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
    }
}
