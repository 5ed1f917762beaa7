/*
 * Lets the user pick an installation folder with the platform folder picker and passes its local
 * path to the main view model, reporting problems through the model's status text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PelleTia.Desktop.ViewModels;

namespace PelleTia.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Being async void, this handler catches exceptions itself and shows their message as status
    /// instead of letting them reach the UI thread.
    /// </summary>
    private async void BrowseWowFolder(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel model)
        {
            return;
        }

        try {
        if (!StorageProvider.CanPickFolder)
        {
            model.WowPathStatus = "Folder browsing is unavailable. Paste the folder path and click Save folder.";
            return;
        }

        var folders = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Select World of Warcraft or _retail_", AllowMultiple = false });

        // An empty result means the picker was dismissed, so the status is left unchanged.
        if (folders.Count == 0)
        {
            return;
        }

        var path = folders[0].TryGetLocalPath();
        if (path is null)
        {
            model.WowPathStatus = "Select a local installation folder.";
            return;
        }

            await model.SelectWowFolderAsync(path);
        }
        catch (Exception ex)
        {
            model.WowPathStatus = "Could not select the folder: " + ex.Message;
        }
    }
}
