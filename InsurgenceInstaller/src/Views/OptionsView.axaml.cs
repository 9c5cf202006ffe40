/*
 * Code-behind for the options page: its Browse button opens a folder picker and writes the chosen
 * local path back to the OptionsPage view model's InstallDir.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using InsurgenceInstaller.ViewModels;

namespace InsurgenceInstaller.Views;

public partial class OptionsView : UserControl
{
    public OptionsView()
    {
        InitializeComponent();
    }

    private async void OnBrowse(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OptionsPage page ||
            TopLevel.GetTopLevel(this) is not { } top)
            return;

        // The picker starts in InstallDir if that exists, else in its parent; for example, a
        // missing C:\Games\X starts at C:\Games.
        var start = System.IO.Directory.Exists(page.InstallDir)
            ? page.InstallDir
            : System.IO.Path.GetDirectoryName(page.InstallDir);

        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the install folder",
            AllowMultiple = false,
            SuggestedStartLocation = start == null
                ? null
                : await top.StorageProvider.TryGetFolderFromPathAsync(start),
        });

        // A cancelled picker or a folder with no local path leaves InstallDir unchanged.
        if (folders.FirstOrDefault() is { } picked &&
            picked.TryGetLocalPath() is { } path)
        {
            page.InstallDir = path;
        }
    }
}
