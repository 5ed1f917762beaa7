/*
 * Drives the main view model through Wow.StartAsync against temporary game folders. It then checks
 * the status texts, the activity list, the saved configuration and the ingestion queue. Each test
 * starts a fresh model. Several run commands in turn to show that a failing step is reported
 * without blocking the next one.
 */
using PelleTia.Core;
using PelleTia.Infrastructure;

namespace PelleTia.Tests;

public class DesktopJobTests
{
    [Fact]
    public async Task StartupFindsTheFolderInstallsTheAddonAndQueuesOneSnapshot()
    {
        // One account with valid and one with invalid saved variables give 2 accounts but only 1
        // queued snapshot.
        var root = Wow.Folder(("ALPHA", Wow.ValidLua), ("BRAVO", Wow.InvalidLua));
        var (model, store) = await Wow.StartAsync(root);
        var retail = Path.Combine(root, "_retail_");
        // Start-up finds the install by itself and saves the _retail_ path, not the root it was
        // given.
        Assert.Equal("Found WoW automatically", model.WowPathStatus);
        Assert.Equal(retail, (await store.LoadAsync()).WowRetailDirectory);
        Assert.True(File.Exists(Path.Combine(retail, "Interface", "AddOns", "AltaBexGuildAudit", "AltaBexGuildAudit.toc")));
        Assert.Equal("2 accounts", model.AccountsStatus);
        Assert.Equal("1 queued", model.PendingStatus);
        // The preview joins guild and realm, the account, the size in MB with two decimals and the
        // validity.
        Assert.Equal("AltaBex - Argent Dawn | ALPHA | 0.00 MB | Valid", model.LatestPreviewStatus);
        Assert.Equal("reports: 2 | roster: 1", model.LatestSectionStatus);
        Assert.Equal("Version 1.0.0", model.UpdateStatus);
        Assert.Equal("Ready", model.Activity[0].Title);

        // A settings file that does not load, or an install that throws, is reported and the rest
        // of start-up still runs; the unreadable settings are not saved over.
        var broken = Wow.Folder(("ALPHA", Wow.ValidLua));
        // The test writes configuration.json into a data folder beside this game root and expects
        // the model to report it as unreadable, so that folder holds the settings for this start.
        var settings = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(broken)!, "data")).FullName;
        File.WriteAllText(Path.Combine(settings, "configuration.json"), "{");
        (model, _) = await Wow.StartAsync(broken);
        // The file still holds only "{", so the failed load did not lead to defaults being saved
        // over it.
        Assert.Equal(("Version 1.0.0", "{"), (model.UpdateStatus, File.ReadAllText(Path.Combine(settings, "configuration.json"))));
        Assert.Contains(model.Activity, item => item.Title == "Settings could not be loaded");
        var blocked = Wow.Folder(("ALPHA", Wow.ValidLua));
        // A file named Interface stands where the addon folder must go, so the install fails. The
        // addon status then reads Needs configuration, while scanning still queues the snapshot.
        File.WriteAllText(Path.Combine(blocked, "_retail_", "Interface"), "");
        (model, _) = await Wow.StartAsync(blocked);
        Assert.Equal(("Needs configuration", "1 queued", "Version 1.0.0"), (model.AddonStatus, model.PendingStatus, model.UpdateStatus));
    }

    [Fact]
    public async Task SelectWowFolderSavesAnInstallationAndRejectsAnyOtherFolder()
    {
        var (model, store) = await Wow.StartAsync(Wow.Folder());
        // An empty temporary folder has no Retail edition in it, so it is refused.
        await model.SelectWowFolderAsync(Wow.Temp());
        Assert.StartsWith("That folder is not a Retail installation.", model.WowPathStatus);

        var other = Wow.Folder(("ALPHA", Wow.ValidLua));
        // Choosing the root stores its _retail_ folder and scans it at once, queuing the one
        // account.
        await model.SelectWowFolderAsync(other);
        var retail = Path.Combine(other, "_retail_");
        Assert.Equal(retail, (await store.LoadAsync()).WowRetailDirectory);
        Assert.Equal("Saved WoW folder: " + retail, model.WowPathStatus);
        Assert.Equal("1 queued", model.PendingStatus);
    }

    [Fact]
    public async Task DetectFillsTheListAndCopiesTheFoundFolder()
    {
        var root = Wow.Folder();
        var unreadable = false;
        // Roots is an iterator, so its body runs again on each enumeration: start-up gets the
        // root, and the later detection throws once unreadable is set.
        IEnumerable<string> Roots() { if (unreadable) throw new IOException("Access to the path is denied."); yield return root; }
        var (model, _) = await Wow.StartAsync(root, roots: Roots());
        // Clearing the folder shows that detection fills it with the first installation it finds.
        model.WowRetailDirectory = "";
        await model.DetectWowCommand.ExecuteAsync(null);
        Assert.Equal([Path.Combine(root, "_retail_")], model.DetectedInstallations);
        Assert.Equal(model.DetectedInstallations[0], model.WowRetailDirectory);

        // A search that throws is reported and leaves the other commands free to run.
        unreadable = true;
        await model.DetectWowCommand.ExecuteAsync(null);
        Assert.Equal("Detection failed: Access to the path is denied.", model.WowPathStatus);
        // The install still runs after the failed detection, and it finds the addon already
        // current from start-up.
        await model.InstallAddonCommand.ExecuteAsync(null);
        Assert.Equal("v1.0.0 · current", model.AddonStatus);
    }

    [Fact]
    public async Task SaveSettingsWritesAValidFolderAndNothingForAnInvalidOne()
    {
        var root = Wow.Folder();
        var (model, store) = await Wow.StartAsync(root);
        // The upload flag changed on the model is not stored when the folder is invalid, so the
        // whole save is refused, not just the folder.
        model.EnableDataUpload = true;
        model.WowRetailDirectory = Path.Combine(root, "missing");
        await model.SaveSettingsCommand.ExecuteAsync(null);
        Assert.StartsWith("Settings not saved: select a valid", model.WowPathStatus);
        Assert.False((await store.LoadAsync()).EnableDataUpload);

        // The root alone is enough; the save stores its _retail_ folder together with the upload
        // flag.
        model.WowRetailDirectory = root;
        await model.SaveSettingsCommand.ExecuteAsync(null);
        var saved = await store.LoadAsync();
        Assert.Equal(Path.Combine(root, "_retail_"), saved.WowRetailDirectory);
        Assert.True(saved.EnableDataUpload);
        Assert.Equal("Saved WoW folder: " + saved.WowRetailDirectory, model.WowPathStatus);
    }

    [Fact]
    public async Task SaveTraySettingStoresOnlyTheTrayFlag()
    {
        var root = Wow.Folder();
        var (model, store) = await Wow.StartAsync(root, new CompanionConfiguration { WowRetailDirectory = root, EnableDataUpload = true, InstallDungeonMadness = true });
        model.EnableDataUpload = false;
        model.MinimizeToTray = false;
        // Only MinimizeToTray is written: the upload flag cleared on the model stays true in the
        // store, and the folder is unchanged.
        await model.SaveTraySettingsCommand.ExecuteAsync(null);
        var saved = await store.LoadAsync();
        Assert.False(saved.MinimizeToTray);
        Assert.True(saved.EnableDataUpload && saved.InstallDungeonMadness);
        Assert.Equal(root, saved.WowRetailDirectory);
        Assert.Equal("Saved: minimize to the taskbar.", model.TraySettingsStatus);
    }

    [Fact]
    public async Task InstallAddonUpdatesOnceThenReportsCurrent()
    {
        // Start-up already installs the addon, so the status reads updated; a second install has
        // nothing to change and reads current.
        var (model, _) = await Wow.StartAsync(Wow.Folder());
        Assert.Equal("v1.0.0 · updated", model.AddonStatus);
        await model.InstallAddonCommand.ExecuteAsync(null);
        Assert.Equal("v1.0.0 · current", model.AddonStatus);
    }

    [Fact]
    public async Task DiagnosticsReportListsTheQueuedSnapshot()
    {
        var (model, store) = await Wow.StartAsync(Wow.Folder(("ALPHA", Wow.ValidLua)));
        // The report path sits under the store's ingestion folder with a diagnostics- prefix, and
        // the file names the id of the one queued record.
        await model.CreateDiagnosticsCommand.ExecuteAsync(null);
        var report = model.Activity[0].Message;
        Assert.StartsWith(Path.Combine(store.DataDirectory, "ingestion", "diagnostics-"), report);
        var queued = Assert.Single(await new JsonIngestionQueue(store).ReadAsync());
        Assert.Contains(queued.Id, File.ReadAllText(report));
    }
}
