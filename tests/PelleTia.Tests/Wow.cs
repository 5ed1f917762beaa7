using PelleTia.Core;
using PelleTia.Desktop.ViewModels;
using PelleTia.Infrastructure;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelleTia.Tests;

/// <summary>Temp WoW folders and the desktop view model built from the real classes on them.</summary>
internal static class Wow
{
    public const string ValidLua = """
        AltaBexGuildAuditDB = {
          ["roster"] = { ["snapshots"] = { { ["capturedAt"] = 5, ["guildName"] = "AltaBex", ["realm"] = "Argent Dawn", ["members"] = { { ["name"] = "Pelle-ArgentDawn" } } } } },
          ["reports"] = { "weekly", "monthly" },
        }
        """;
    public const string InvalidLua = "AltaBexGuildAuditDB = {}\nos.execute(\"rm -rf /\")\n";

    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelletia-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Makes World of Warcraft/_retail_ with one SavedVariables file per account; returns the install root.</summary>
    public static string Folder(params (string Account, string Lua)[] accounts)
    {
        var root = Path.Combine(Temp(), "World of Warcraft");
        Directory.CreateDirectory(Path.Combine(root, "_retail_"));
        foreach (var (account, lua) in accounts)
        {
            var directory = Directory.CreateDirectory(Path.Combine(root, "_retail_", "WTF", "Account", account, "SavedVariables")).FullName;
            File.WriteAllText(Path.Combine(directory, "AltaBexGuildAudit.lua"), lua);
        }
        return root;
    }

    /// <summary>Builds the view model as App does and waits for its start-up to finish.</summary>
    public static async Task<(MainViewModel Model, JsonConfigurationStore Store)> StartAsync(string root, CompanionConfiguration? stored = null, IEnumerable<string>? roots = null)
    {
        var store = new JsonConfigurationStore(Path.Combine(Path.GetDirectoryName(root)!, "data"));
        if (stored is not null) await store.SaveAsync(stored);
        var session = new CompanionSession();
        var model = new MainViewModel(store, new WowDiscoveryService(roots ?? [root]), new AddonManager(), new JsonIngestionQueue(store), new QueueUploadMonitor(store, session), session);
        // Start-up ends with the version check, which on this system only writes the version.
        for (var i = 0; i < 400 && !model.UpdateStatus.StartsWith("Version"); i++) await Task.Delay(50);
        return (model, store);
    }
}
