/*
 * Backs the companion's main window. It loads stored settings, picks a Retail WoW folder when none
 * is stored, restores the sign-in session, installs the addon and scans SavedVariables into the
 * ingestion queue, reporting each step through bindable status strings and a capped Activity feed.
 * Start-up and a 15-second monitor loop both begin in the constructor without being awaited. Scan,
 * install, detection, sign-in, sync and update-install commands share the IsBusy flag, so each
 * returns early while another holds it. Folder edits stay on screen only until a save resolves the
 * folder and writes it through the configuration store.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelleTia.Core;
using PelleTia.Infrastructure;
using PelleTia.Desktop.Services;

namespace PelleTia.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    private readonly IConfigurationStore configurationStore;
    private readonly IWowDiscoveryService discovery;
    private readonly IAddonManager addonManager;
    private readonly IIngestionQueue ingestionQueue;
    private readonly QueueUploadMonitor uploadMonitor;
    private readonly CompanionSession session;
    /// <summary>
    /// Drives MonitorAsync's rescan loop; its 15-second period matches the ScanIntervalSeconds
    /// written by CurrentConfiguration.
    /// </summary>
    private readonly PeriodicTimer monitorTimer = new(TimeSpan.FromSeconds(15));
    private readonly DesktopUpdateService updateService = new();
    /// <summary>
    /// Result of the last successful update check; InstallCompanionUpdateAsync does nothing while
    /// this is null, and it is cleared once an installer is launched.
    /// </summary>
    private DesktopUpdate? availableUpdate;

    /// <summary>
    /// Filled by DetectWowAsync; picking an entry goes through SelectedInstallation, which copies
    /// it into WowRetailDirectory.
    /// </summary>
    public ObservableCollection<string> DetectedInstallations { get; } = [];

    [ObservableProperty]
    public partial string WowRetailDirectory { get; set; } = "";

    [ObservableProperty]
    public partial string WowPathStatus { get; set; } = "Select your World of Warcraft or _retail_ folder.";

    [ObservableProperty]
    public partial string? SelectedInstallation { get; set; }

    [ObservableProperty]
    public partial string Email { get; set; } = "";

    /// <summary>
    /// Held only until a sign-in attempt returns; LoginAsync clears it after the session call,
    /// whatever the result.
    /// </summary>
    [ObservableProperty]
    public partial string Password { get; set; } = "";

    [ObservableProperty]
    public partial bool IsAuthenticated { get; set; }

    [ObservableProperty]
    public partial string LoginStatus { get; set; } = "Sign in to sync";

    [ObservableProperty]
    public partial bool InstallAddonAutomatically { get; set; } = true;

    [ObservableProperty]
    public partial bool MonitorSavedVariables { get; set; } = true;

    [ObservableProperty]
    public partial bool EnableDataUpload { get; set; } = false;

    [ObservableProperty]
    public partial bool MinimizeToTray { get; set; } = true;

    [ObservableProperty]
    public partial string TraySettingsStatus { get; set; } = "Minimize keeps syncing; closing the window exits.";

    [ObservableProperty]
    public partial string ConnectionStatus { get; set; } = "Local mode";

    [ObservableProperty]
    public partial string AddonStatus { get; set; } = "Not checked";

    [ObservableProperty]
    public partial string IngestionStatus { get; set; } = "Waiting for configuration";

    [ObservableProperty]
    public partial string AccountsStatus { get; set; } = "0 accounts";

    [ObservableProperty]
    public partial string PendingStatus { get; set; } = "0 queued";

    [ObservableProperty]
    public partial string LastImportStatus { get; set; } = "Never";

    [ObservableProperty]
    public partial string DataDirectory { get; set; } = "";

    /// <summary>
    /// Shared guard for the long-running commands and the monitor loop.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial bool IsLightTheme { get; set; }

    [ObservableProperty]
    public partial string LatestPreviewStatus { get; set; } = "No validated snapshot yet";

    [ObservableProperty]
    public partial string LatestSectionStatus { get; set; } = "";

    [ObservableProperty]
    public partial string UpdateStatus { get; set; } = "Checking for updates...";

    [ObservableProperty]
    public partial bool UpdateAvailable { get; set; }

    /// <summary>
    /// Newest entry first; AddActivity trims it to 40 items.
    /// </summary>
    public ObservableCollection<ActivityItem> Activity { get; } = [];

    public MainViewModel(
        IConfigurationStore configurationStore, IWowDiscoveryService discovery,
        IAddonManager addonManager, IIngestionQueue ingestionQueue, QueueUploadMonitor uploadMonitor, CompanionSession session)
    {
        this.configurationStore = configurationStore; this.discovery = discovery;
        this.addonManager = addonManager; this.ingestionQueue = ingestionQueue; this.uploadMonitor = uploadMonitor; this.session = session;
        DataDirectory = configurationStore.DataDirectory;
        // Both tasks are discarded rather than awaited, so construction returns at once and
        // start-up runs in the background.
        _ = InitializeAsync();
        _ = MonitorAsync();
    }

    /// <summary>
    /// Builds settings from the on-screen values. A folder that resolves to a Retail install is
    /// stored resolved, otherwise the typed text is kept trimmed.
    /// </summary>
    private CompanionConfiguration CurrentConfiguration() => new()
    {
        WowRetailDirectory = WowDiscoveryService.ResolveRetailDirectory(WowRetailDirectory) ?? WowRetailDirectory.Trim(),
        InstallAddonAutomatically = InstallAddonAutomatically,
        MonitorSavedVariables = MonitorSavedVariables,
        EnableDataUpload = EnableDataUpload,
        ScanIntervalSeconds = 15,
        MinimizeToTray = MinimizeToTray
    };

    private async Task InitializeAsync()
    {
        // Defaults stay in use when loading fails, so the addon check later still receives a
        // configuration object.
        var config = new CompanionConfiguration();
        // A failed step is shown in Activity and start-up goes on, so the install, scan and update
        // check still run. Settings that could not be loaded are not saved over by discovery.
        try
        {
            config = await configurationStore.LoadAsync();
            if (string.IsNullOrWhiteSpace(config.WowRetailDirectory))
            {
                var trustedSource = FindDevelopmentAddonSource();
                // Takes the grandparent of the addon source folder, so a source at A/B/C gives A;
                // that root is matched against discovered Retail folders.
                var monitoredRoot = trustedSource is null ? null : Path.GetDirectoryName(Path.GetDirectoryName(trustedSource));
                var candidates = discovery.FindRetailDirectories();
                // With a root, only a case-insensitive full-path match is taken; without one, the
                // first discovered folder is used.
                var candidate = monitoredRoot is null
                    ? candidates.FirstOrDefault()
                    : candidates.FirstOrDefault(x => string.Equals(Path.GetFullPath(x), monitoredRoot, StringComparison.OrdinalIgnoreCase));
                // A root that matched nothing still falls back to the only folder when exactly one
                // was discovered.
                if (candidate is null && candidates.Count == 1) candidate = candidates[0];
                if (candidate is not null)
                {
                    // Setting the folder fires OnWowRetailDirectoryChanged, which writes its own
                    // status text, so the found-automatically message must be assigned after it.
                    WowRetailDirectory = candidate;
                    WowPathStatus = "Found WoW automatically";
                    config.WowRetailDirectory = candidate;
                    await configurationStore.SaveAsync(config);
                }
            }
            // Setting the same value again raises no change callback, so the status from discovery
            // survives this copy-back.
            WowRetailDirectory = config.WowRetailDirectory;
            InstallAddonAutomatically = config.InstallAddonAutomatically;
            MonitorSavedVariables = config.MonitorSavedVariables;
            EnableDataUpload = config.EnableDataUpload;
            MinimizeToTray = config.MinimizeToTray;
        }
        catch (Exception ex) { AddActivity("Settings could not be loaded", ex.Message, "error"); }
        try { await session.RestoreAsync(); }
        catch (Exception ex) { AddActivity("Session restore failed", ex.Message, "warning"); }
        IsAuthenticated = session.IsAuthenticated;
        // Three cases: signed in shows the server; configured but signed out asks for sign-in;
        // otherwise the server address is missing.
        ConnectionStatus = session.IsAuthenticated
            ? "Connected to " + session.ServerUrl
            : session.IsConfigured ? "Sign in required" : "Configure PELLETIA_URL";
        LoginStatus = session.IsAuthenticated ? "Session restored" : "Sign in to sync";
        // The addon check only runs once the folder resolves to a Retail install.
        if (PathsLookReady())
        {
            try { await AddonIntegrity.EnsureMatchingPairAsync(config); }
            catch (Exception ex) { AddActivity("Official addon adoption failed", ex.Message, "warning"); }
        }
        // Install and scan are awaited in turn, so each releases IsBusy before the next checks it.
        await InstallAddonAsync();
        await ScanSavedVariablesAsync();
        AddActivity("Ready", "Kod bin ove alien entities sa radiom.", "success");
        // Not awaited, so a slow update check never delays the Ready state.
        _ = CheckForUpdatesAsync();
    }

    /// <summary>
    /// Returns the first folder holding both the addon's .lua and .toc files: first an AddonPackage
    /// folder beside the app, then the current directory and each parent up to the root; null when
    /// none is found.
    /// </summary>
    private static string? FindDevelopmentAddonSource()
    {
        var inOutput = Path.Combine(AppContext.BaseDirectory, "AddonPackage");
        if (File.Exists(Path.Combine(inOutput, "AltaBexGuildAudit.lua")) && File.Exists(Path.Combine(inOutput, "AltaBexGuildAudit.toc"))) return inOutput;

        for (var directory = new DirectoryInfo(Directory.GetCurrentDirectory()); directory is not null; directory = directory.Parent)
        {
            var candidate = directory.FullName;
            if (File.Exists(Path.Combine(candidate, "AltaBexGuildAudit.lua")) && File.Exists(Path.Combine(candidate, "AltaBexGuildAudit.toc"))) return candidate;
        }
        return null;
    }

    /// <summary>
    /// True only when the typed folder resolves to a Retail installation.
    /// </summary>
    private bool PathsLookReady() =>
        WowDiscoveryService.ResolveRetailDirectory(WowRetailDirectory) is not null;

    [RelayCommand]
    private async Task DetectWowAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // Discovery runs on a worker thread so the window stays responsive during the search.
            var found = await Task.Run(discovery.FindRetailDirectories);
            DetectedInstallations.Clear();
            foreach (var path in found) DetectedInstallations.Add(path);
            // Selecting the first result triggers OnSelectedInstallationChanged, which copies it
            // into the folder field without saving it. With no results the selection becomes null
            // and the callback ignores it.
            SelectedInstallation = found.FirstOrDefault();
            if (SelectedInstallation is null) WowPathStatus = "No retail WoW folder was detected. Paste the folder path below.";
        }
        catch (Exception ex) { WowPathStatus = "Detection failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Rejects folders that do not resolve; a valid choice is stored resolved and then saved, which
    /// also starts a scan.
    /// </summary>
    public async Task SelectWowFolderAsync(string path)
    {
        var resolved = WowDiscoveryService.ResolveRetailDirectory(path);
        if (resolved is null)
        {
            WowPathStatus = "That folder is not a Retail installation. Select World of Warcraft or its _retail_ folder.";
            return;
        }
        WowRetailDirectory = resolved;
        await SaveSettingsAsync();
    }

    /// <summary>
    /// Any change to the folder, typed or selected, marks it as unsaved until Save settings runs.
    /// </summary>
    partial void OnWowRetailDirectoryChanged(string value) => WowPathStatus = "Click Save settings to validate and keep this folder.";

    partial void OnSelectedInstallationChanged(string? value)
    {
        if (value is not null)
        {
            WowRetailDirectory = value;
            WowPathStatus = "Installation selected. Click Save settings to keep it.";
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // A busy state or an empty field both stop here with the same prompt.
        if (IsBusy || string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            LoginStatus = "Enter your email and password.";
            return;
        }
        IsBusy = true;
        try
        {
            var result = await session.LoginAsync(Email.Trim(), Password);
            // Cleared right after the session call, before the result is examined.
            Password = "";
            IsAuthenticated = result.Success;
            LoginStatus = result.Message;
            ConnectionStatus = result.Success ? "Connected to " + session.ServerUrl : "Sign in required";
            AddActivity(result.Success ? "Signed in" : "Sign-in failed", result.Message, result.Success ? "success" : "error");
            if (result.Success)
            {
                // Queued snapshots are sent as soon as sign-in succeeds; a failure here is
                // reported on its own and does not undo the sign-in state.
                try { await uploadMonitor.UploadPendingAsync(); }
                catch (Exception ex) { AddActivity("Upload after sign-in failed", ex.Message, "error"); }
            }
        }
        catch (Exception ex)
        {
            LoginStatus = "Sign-in failed";
            AddActivity("Sign-in failed", ex.Message, "error");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        await session.LogoutAsync();
        IsAuthenticated = false;
        LoginStatus = "Signed out";
        ConnectionStatus = "Sign in required";
    }

    [RelayCommand]
    private async Task SaveTraySettingsAsync()
    {
        try
        {
            // Reads the stored settings and changes only the tray option, so unsaved folder or
            // monitoring edits are not written by this command.
            var config = await configurationStore.LoadAsync();
            config.MinimizeToTray = MinimizeToTray;
            await configurationStore.SaveAsync(config);
            TraySettingsStatus = MinimizeToTray
                ? "Saved: minimize to notification area. Use its icon to open or exit."
                : "Saved: minimize to the taskbar.";
        }
        catch (Exception ex) { TraySettingsStatus = "Could not save tray setting: " + ex.Message; }
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        // Stops before anything is written when the folder does not resolve.
        var resolved = WowDiscoveryService.ResolveRetailDirectory(WowRetailDirectory);
        if (resolved is null)
        {
            WowPathStatus = "Settings not saved: select a valid World of Warcraft or _retail_ folder.";
            return;
        }
        try
        {
            // Writing the resolved path fires the change callback, so the saved status is set
            // after it.
            WowRetailDirectory = resolved;
            await configurationStore.SaveAsync(CurrentConfiguration());
            WowPathStatus = "Saved WoW folder: " + resolved;
            ConnectionStatus = IsAuthenticated ? "Signed in" : "Sign in required";
            AddActivity("Settings saved", WowPathStatus, "success");
            // Saving a folder starts a fresh scan right away.
            await ScanSavedVariablesAsync();
        }
        catch (Exception ex)
        {
            WowPathStatus = "Could not save settings: " + ex.Message;
            AddActivity("Settings not saved", ex.Message, "error");
        }
    }

    [RelayCommand]
    private async Task InstallAddonAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var result = await addonManager.InstallOrUpdateAsync(CurrentConfiguration());
            // Success shows the installed version and whether it changed, such as "v1.2 ·
            // updated", with "?" when no version is reported; failure shows "Needs configuration".
            AddonStatus = result.Success ? "v" + (result.InstalledVersion ?? "?") + " · " + (result.Changed ? "updated" : "current") : "Needs configuration";
            AddActivity(result.Success ? "Addon ready" : "Addon update failed", result.Message, result.Success ? "success" : "error");
        }
        catch (Exception ex) { AddonStatus = "Needs configuration"; AddActivity("Addon update failed", ex.Message, "error"); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ScanSavedVariablesAsync()
    {
        // Skipped while busy or while monitoring is turned off; the monitor loop relies on this
        // second check as well.
        if (IsBusy || !MonitorSavedVariables) return;
        IsBusy = true;
        try
        {
            var accounts = discovery.FindSavedVariables(WowRetailDirectory);
            // Pluralises the count: 1 gives "1 account", 3 give "3 accounts".
            AccountsStatus = $"{accounts.Count} account{(accounts.Count == 1 ? "" : "s")}";
            // Returning here still passes through finally, so IsBusy is released.
            if (accounts.Count == 0) { IngestionStatus = "No SavedVariables found"; return; }
            var imported = 0;
            foreach (var account in accounts)
            {
                var result = await ingestionQueue.ImportAsync(account);
                if (result.Imported) { imported++; AddActivity("Snapshot queued", result.Message, "success"); }
            }
            // Counts only accounts whose import reported new data; two imports give "2 new
            // snapshots", none gives "Up to date".
            IngestionStatus = imported > 0 ? $"{imported} new snapshot{(imported == 1 ? "" : "s")}" : "Up to date";
            if (imported > 0) LastImportStatus = DateTimeOffset.Now.ToString("g");
            // The first queue record read may overwrite the import time set just above.
            await RefreshQueueStatusAsync();
        }
        catch (Exception ex) { IngestionStatus = "Scan failed"; AddActivity("SavedVariables scan failed", ex.Message, "error"); }
        finally { IsBusy = false; }
    }

    private async Task RefreshQueueStatusAsync()
    {
        var records = await ingestionQueue.ReadAsync();
        // Counts records whose status is "Pending", ignoring case.
        var pending = records.Count(x => x.Status.Equals("Pending", StringComparison.OrdinalIgnoreCase));
        PendingStatus = $"{pending} queued";
        var latest = records.FirstOrDefault();
        // Uses the first record read as the latest import.
        if (latest is not null) LastImportStatus = latest.QueuedUtc.ToLocalTime().ToString("g");
        var preview = await ingestionQueue.GetLatestPreviewAsync();
        if (preview is not null)
        {
            // Bytes are shown in megabytes with two decimals, so 3,145,728 bytes reads "3.00 MB".
            LatestPreviewStatus = $"{preview.GuildName} - {preview.GuildRealm} | {preview.Account} | {preview.SourceBytes / 1024d / 1024d:F2} MB | {preview.ValidationStatus}";
            // Section counts are sorted by name and joined as "Name: count" pairs.
            LatestSectionStatus = string.Join(" | ", preview.SectionCounts.OrderBy(x => x.Key).Select(x => $"{x.Key}: {x.Value}"));
        }
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            if (!PathsLookReady())
            {
                WowPathStatus = "Select and save a valid WoW folder before syncing.";
                return;
            }
            // Writes the on-screen settings before uploading, so the upload runs against the saved
            // configuration.
            await configurationStore.SaveAsync(CurrentConfiguration());
            var result = await uploadMonitor.UploadPendingAsync();
            ConnectionStatus = result.Ready ? result.Message : "Sync needs configuration";
            // Tone follows the result: any upload is success, a ready state with nothing sent is a
            // warning, and a not-ready state is an error.
            AddActivity(result.Uploaded > 0 ? "Manual sync complete" : "Manual sync did not upload", result.Message, result.Uploaded > 0 ? "success" : result.Ready ? "warning" : "error");
            await RefreshQueueStatusAsync();
        }
        catch (Exception ex) { ConnectionStatus = "Sync failed"; AddActivity("Manual sync failed", ex.Message, "error"); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Off Windows no check is made and only the running version is shown.
        if (!OperatingSystem.IsWindows())
        {
            UpdateStatus = "Version " + updateService.CurrentVersion;
            UpdateAvailable = false;
            return;
        }
        try
        {
            UpdateStatus = "Checking from v" + updateService.CurrentVersion + "...";
            // The result is kept for the install command.
            availableUpdate = await updateService.CheckAsync();
            UpdateAvailable = availableUpdate is not null;
            UpdateStatus = availableUpdate is null
                ? "Version " + updateService.CurrentVersion + " is current"
                : "Version " + availableUpdate.Version + " is ready";
            if (availableUpdate is not null)
                AddActivity("Companion update available", "Version " + availableUpdate.Version + " can be installed now.", "info");
        }
        catch (Exception ex)
        {
            UpdateStatus = "Version " + updateService.CurrentVersion + "; update check unavailable";
            AddActivity("Update check unavailable", ex.Message, "warning");
        }
    }

    [RelayCommand]
    private async Task InstallCompanionUpdateAsync()
    {
        if (IsBusy || availableUpdate is null) return;
        IsBusy = true;
        try
        {
            UpdateStatus = "Downloading v" + availableUpdate.Version + "...";
            // Each progress value rewrites the status, so 40 shows "Downloading vX: 40%".
            var progress = new Progress<int>(value => UpdateStatus = $"Downloading v{availableUpdate.Version}: {value}%");
            var installer = await updateService.DownloadInstallerAsync(availableUpdate, progress);
            // Passes this app's process id along with the downloaded installer.
            DesktopUpdateService.LaunchInstaller(installer, Environment.ProcessId);
            UpdateStatus = "Setup is open. Close PelleTia to continue installation.";
            // Clearing the update makes the install command a no-op until another check finds one.
            availableUpdate = null;
            IsBusy = false;
        }
        catch (Exception ex)
        {
            UpdateStatus = "Update failed";
            AddActivity("Companion update failed", ex.Message, "error");
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenLocalData()
    {
        var path = configurationStore.DataDirectory;
        // Creates the data folder if it is missing so the shell has a folder to open.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
    }

    [RelayCommand]
    private async Task CreateDiagnosticsAsync()
    {
        var report = await ingestionQueue.CreateDiagnosticReportAsync();
        AddActivity("Diagnostic report created", report, "success");
        // The report value is a file path, so its containing folder is opened through the shell.
        Process.Start(new ProcessStartInfo { FileName = Path.GetDirectoryName(report)!, UseShellExecute = true });
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        IsLightTheme = !IsLightTheme;
        // Applies the new choice app-wide; without a running application only the flag changes.
        if (Application.Current is not null) Application.Current.RequestedThemeVariant = IsLightTheme ? ThemeVariant.Light : ThemeVariant.Dark;
    }

    private async Task MonitorAsync()
    {
        // Wakes every 15 seconds for as long as the timer keeps ticking.
        while (await monitorTimer.WaitForNextTickAsync())
        {
            if (MonitorSavedVariables && !IsBusy)
            {
                // The scan is marshalled to the UI thread because it updates bound properties and
                // the Activity collection.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await ScanSavedVariablesAsync();
                });
            }
        }
    }

    /// <summary>
    /// Puts the new item at the top, then drops the oldest items until 40 remain.
    /// </summary>
    private void AddActivity(string title, string detail, string tone)
    {
        Activity.Insert(0, new ActivityItem(DateTimeOffset.Now, title, detail, tone));
        while (Activity.Count > 40) Activity.RemoveAt(Activity.Count - 1);
    }
}
