using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelleTia.Desktop.Services;

public sealed record DesktopUpdate(string Version, string InstallerUrl);

/// <summary>Compares the running version with the server's latest companion release.</summary>
public sealed class DesktopUpdateService
{
    private sealed record Settings(string ServerUrl);
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };

    public string CurrentVersion { get; } = typeof(DesktopUpdateService).Assembly.GetName().Version!.ToString(3);

    /// <summary>Returns the latest release when it is newer than the running version, else null.</summary>
    public async Task<DesktopUpdate?> CheckAsync(CancellationToken token = default)
    {
        // The server address comes from the same installed settings file that CompanionSession reads.
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "companion-settings.json");
        var settings = JsonSerializer.Deserialize<Settings>(await File.ReadAllTextAsync(settingsPath, token), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Installed server configuration is missing or invalid.");
        var latest = await Client.GetFromJsonAsync<DesktopUpdate>(new Uri(new Uri(settings.ServerUrl.TrimEnd('/') + "/"), "api/v1/companion/releases/latest"), token);
        return latest is not null && Version.Parse(latest.Version) > Version.Parse(CurrentVersion) ? latest : null;
    }

    /// <summary>Downloads the installer into the temp folder, reporting whole percents, and returns its path.</summary>
    public async Task<string> DownloadInstallerAsync(DesktopUpdate update, IProgress<int> progress, CancellationToken token = default)
    {
        var uri = new Uri(update.InstallerUrl);
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(uri.LocalPath));
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(token);
        await using var destination = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, token)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), token);
            received += read;
            if (total > 0) progress.Report((int)(received * 100 / total));
        }
        progress.Report(100);
        return path;
    }

    /// <summary>Starts the installer, which waits for the given process to exit before it replaces files.</summary>
    public static void LaunchInstaller(string path, int processId) =>
        Process.Start(new ProcessStartInfo(path, $"/WAITPID={processId}") { UseShellExecute = true });
}
