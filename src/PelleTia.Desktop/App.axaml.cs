/*
 * Builds the desktop app once the framework is ready. Under a classic desktop lifetime, one
 * configuration store and one companion session are created and shared. The store goes to the
 * ingestion queue and the upload monitor, and the session goes to the monitor and the main view
 * model. The model becomes the main window's data context. Two handlers either bring that window
 * back or shut the app down.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PelleTia.Desktop.ViewModels;
using PelleTia.Desktop.Views;
using PelleTia.Infrastructure;

namespace PelleTia.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var store = new JsonConfigurationStore();
            var session = new CompanionSession();
            var model = new MainViewModel(store, new WowDiscoveryService(), new AddonManager(), new JsonIngestionQueue(store), new QueueUploadMonitor(store, session), session);
            var window = new MainWindow { DataContext = model };
            // Minimizing hides the window to the tray icon while the box is checked; closing it exits.
            window.PropertyChanged += (_, e) =>
            {
                if (e.Property == Window.WindowStateProperty && window.WindowState == WindowState.Minimized && model.MinimizeToTray) window.Hide();
            };
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void OpenWindow(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }) return;
        window.Show();
        // Show alone would leave a window that was hidden while minimized still minimized, so the
        // state is set back to Normal before activating it.
        window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private void Exit(object? sender, EventArgs e) => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
}
