/*
 * Tests the addon installer and the game folder rules against temporary folders. Each test builds
 * its own game folder or its own copy of the packaged addon. It then runs AddonManager,
 * AddonProfileUpdater or WowDiscoveryService and checks both the returned result and the files
 * left behind. The broken-package cases damage only a private copy. The configuration test checks
 * which game profiles count as enabled.
 */
using PelleTia.Core;
using PelleTia.Infrastructure;

namespace PelleTia.Tests;

public class AddonTests
{
    /// <summary>A private copy of the packaged addon that a test may break.</summary>
    private static string Package()
    {
        var copy = Wow.Temp();
        var source = Path.Combine(AppContext.BaseDirectory, "AddonPackage");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // Each file keeps its path relative to AddonPackage, so subfolders such as Assets are
            // rebuilt the same way under the copy.
            var target = Path.Combine(copy, Path.GetRelativePath(source, file));
            // File.Copy does not create missing folders, so each target folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return copy;
    }

    [Fact]
    public async Task ProfileUpdaterInstallsEachEnabledProfileDespiteAFailingOne()
    {
        var root = Wow.Temp();
        // The Forever folder ends in _classic_beta_ and exists, while the Retail path points at a
        // folder that does not exist.
        var forever = Directory.CreateDirectory(Path.Combine(root, "World of Warcraft_classic_beta_")).FullName;
        var configuration = new CompanionConfiguration { RetailEnabled = true, WowRetailDirectory = Path.Combine(root, "missing"), ForeverEnabled = true, WowForeverDirectory = forever };
        var results = await new AddonProfileUpdater(new AddonManager()).UpdateAsync(configuration);
        // Results come back in profile order, retail first, and the failed retail install does not
        // stop the forever one.
        Assert.Equal(["retail", "forever"], results.Select(r => r.GameVersion));
        Assert.Equal((false, "Select a valid WoW Retail directory."), (results[0].Result.Success, results[0].Result.Message));
        Assert.Equal((true, "1.0.0"), (results[1].Result.Success, results[1].Result.InstalledVersion));
        // The forever install also leaves the game profile file inside the Guild Audit folder.
        Assert.True(File.Exists(Path.Combine(forever, "Interface", "AddOns", "AltaBexGuildAudit", "AltaBexGameProfile.lua")));
    }

    /// <summary>
    /// The first two cases are an invalid manifest: one lists the same file twice in different
    /// case, and one has a path escaping the package with "..". The last two are a missing package:
    /// one names an absent asset, and one has a main Lua file deleted.
    /// </summary>
    [Theory]
    [InlineData("Assets/manifest.txt", "Icons/blank.tga\nICONS/BLANK.TGA\n", "The addon asset manifest is invalid. Repair or reinstall PelleTia.")]
    [InlineData("Assets/manifest.txt", "../outside.tga\n", "The addon asset manifest is invalid. Repair or reinstall PelleTia.")]
    [InlineData("Assets/manifest.txt", "Icons/absent.tga\n", "The installed addon package is missing. Repair or reinstall PelleTia.")]
    [InlineData("AltaBexUI.lua", null, "The installed addon package is missing. Repair or reinstall PelleTia.")]
    public async Task AddonManagerRefusesABrokenPackageWithoutTouchingTheGame(string file, string? content, string message)
    {
        var package = Package();
        // A null content means the file is deleted rather than rewritten.
        if (content is null) File.Delete(Path.Combine(package, file));
        else File.WriteAllText(Path.Combine(package, file), content);
        var root = Wow.Folder();
        var result = await new AddonManager(package).InstallOrUpdateAsync(new CompanionConfiguration { WowRetailDirectory = root });
        Assert.Equal((false, message), (result.Success, result.Message));
        // No Interface folder under _retail_ shows the package was refused before anything was
        // written into the game.
        Assert.False(Directory.Exists(Path.Combine(root, "_retail_", "Interface")));
    }

    [Fact]
    public async Task AddonManagerKeepsImportFilesAndInstallsDungeonMadnessWhenAsked()
    {
        var root = Wow.Folder();
        // The existing addon folder holds a staged chapter import and a stale main file; the
        // install must replace the second and keep the first.
        var addon = Directory.CreateDirectory(Path.Combine(root, "_retail_", "Interface", "AddOns", "AltaBexGuildAudit")).FullName;
        File.WriteAllText(Path.Combine(addon, "AltaBexChapterImport.lua"), "staged");
        File.WriteAllText(Path.Combine(addon, "AltaBexUI.lua"), "old");
        var package = Package();
        var configuration = new CompanionConfiguration { WowRetailDirectory = root, InstallDungeonMadness = true };
        var result = await new AddonManager(package).InstallOrUpdateAsync(configuration);
        Assert.Equal((true, true, "1.0.0"), (result.Success, result.Changed, result.InstalledVersion));
        Assert.Equal("staged", File.ReadAllText(Path.Combine(addon, "AltaBexChapterImport.lua")));
        Assert.Equal(File.ReadAllText(Path.Combine(package, "AltaBexUI.lua")), File.ReadAllText(Path.Combine(addon, "AltaBexUI.lua")));
        // Assets are installed with Guild Audit, and InstallDungeonMadness adds the Dungeon
        // Madness folder with its own assets.
        Assert.True(File.Exists(Path.Combine(addon, "Assets", "Icons", "blank.tga")));
        Assert.True(File.Exists(Path.Combine(root, "_retail_", "Interface", "AddOns", "AltaBexDungeonMadness", "Assets", "Icons", "next.tga")));

        // With Dungeon Madness gone from the package and Guild Audit made stale again, the result
        // is partial: Changed is true because Guild Audit was updated, yet Success is false.
        Directory.Delete(Path.Combine(package, "AltaBexDungeonMadness"), true);
        File.WriteAllText(Path.Combine(addon, "AltaBexUI.lua"), "old");
        result = await new AddonManager(package).InstallOrUpdateAsync(configuration);
        Assert.Equal((false, true, "Guild Audit updated, but Dungeon Madness package is missing. Repair Companion."), (result.Success, result.Changed, result.Message));
    }

    [Fact]
    public void ResolveDirectoryAcceptsTheInstallRootOrTheEditionFolder()
    {
        var root = Wow.Folder();
        var retail = Path.Combine(root, "_retail_");
        // The install root and its _retail_ folder, with or without a trailing slash, both resolve
        // to the _retail_ path. An edition with no matching folder, blank text or a missing path
        // gives null.
        Assert.Equal(retail, WowDiscoveryService.ResolveDirectory(root, "retail"));
        Assert.Equal(retail, WowDiscoveryService.ResolveDirectory(retail + "/", "retail"));
        Assert.Null(WowDiscoveryService.ResolveDirectory(root, "forever"));
        Assert.Null(WowDiscoveryService.ResolveDirectory(root, "classic"));
        Assert.Null(WowDiscoveryService.ResolveDirectory(" ", "retail"));
        Assert.Null(WowDiscoveryService.ResolveDirectory(Path.Combine(root, "missing"), "retail"));
        // This is a sibling of root named like the Forever edition folder, not a child, and
        // passing it directly resolves to itself.
        var forever = Directory.CreateDirectory(root + "_classic_beta_").FullName;
        Assert.Equal(forever, WowDiscoveryService.ResolveDirectory(forever, "forever"));
    }

    [Fact]
    public void ConfigurationEnablesRetailByDefaultAndForeverOnceItsFolderIsSet()
    {
        // A fresh configuration enables only retail, and setting the Forever folder alone is
        // enough to enable Forever with that folder as its ActiveDirectory.
        var configuration = new CompanionConfiguration();
        Assert.Equal(["retail"], configuration.EnabledProfiles().Select(p => p.GameVersion));
        configuration.WowForeverDirectory = "/games/forever";
        Assert.Equal(["retail", "forever"], configuration.EnabledProfiles().Select(p => p.GameVersion));
        Assert.Equal("/games/forever", configuration.EnabledProfiles().Last().ActiveDirectory);
        configuration.RetailEnabled = false;
        Assert.False(configuration.IsGameEnabled("retail"));
        configuration.ForeverEnabled = false;
        Assert.Empty(configuration.EnabledProfiles());
        // GameVersion forever does not make classic count as enabled.
        Assert.False(new CompanionConfiguration { GameVersion = "forever" }.IsGameEnabled("classic"));
    }
}
