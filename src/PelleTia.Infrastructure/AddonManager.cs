/*
 * Copies the packaged Guild Audit addon files, plus any icons listed in the asset manifest, into
 * the game's AddOns folder. For non-Forever versions it can also install the Dungeon Madness
 * companion addon. A file is rewritten only when it is missing or its size or SHA-256 hash differs
 * from the packaged copy. The result reports success, whether anything changed, a user-facing
 * message and the version read from the installed .toc file.
 */
using System.Text.RegularExpressions;
using PelleTia.Core;

namespace PelleTia.Infrastructure;

public sealed class AddonManager : IAddonManager
{
    /// <summary>
    /// Fixed package contents, relative to the package root. The manifest is listed here so its
    /// presence is checked with the rest, and its icon entries are appended at install time.
    /// </summary>
    private static readonly string[] PackageFiles =
    [
        "AltaBexGuildAudit.lua", "AltaBexUI.lua", "AltaBexChapterImport.lua", "AltaBexCharacterImport.lua",
        "AltaBexCharacters.lua", "AltaBexRaffleImport.lua", "AltaBexRaffles.lua", "AltaBexChapterSettings.lua",
        "AltaBexFeedback.lua", "AltaBexRosterTools.lua", "AltaBexRecruiting.lua", "AltaBexCalendarCleanup.lua",
        "AltaBexGuildAudit.toc", "AltaBexAssets.lua", "Assets/manifest.txt"
    ];
    /// <summary>
    /// Null means the package is read from the AddonPackage folder beside the application.
    /// </summary>
    private readonly string? packageDirectory;
    public AddonManager(string? packageDirectory = null) => this.packageDirectory = packageDirectory;
    public async Task<AddonInstallResult> InstallOrUpdateAsync(CompanionConfiguration configuration, CancellationToken cancellationToken = default)
    {
        var retail = WowDiscoveryService.ResolveDirectory(configuration.ActiveDirectory, configuration.GameVersion);
        if (retail is null)
            return new AddonInstallResult(false, false, $"Select a valid {WowGame.Label(configuration.GameVersion)} directory.", null);
        var sourceRoot = packageDirectory ?? Path.Combine(AppContext.BaseDirectory, "AddonPackage");
        // Forever packages live in a "forever" subfolder and carry one extra file,
        // AltaBexGameProfile.lua, added on the next line.
        if (configuration.GameVersion == WowGame.Forever) sourceRoot = Path.Combine(sourceRoot, "forever");
        var files = PackageFiles.Concat(configuration.GameVersion == WowGame.Forever ? ["AltaBexGameProfile.lua"] : []).ToArray();
        var manifest = Path.Combine(sourceRoot, "Assets", "manifest.txt");
        if (File.Exists(manifest))
        {
            // Blank lines are dropped before validation, so a manifest with only blank lines
            // counts as empty and is rejected.
            var assets = File.ReadAllLines(manifest).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
            // Entries must be unique ignoring case and match Icons/<lowercase name>.svg or .tga.
            // For example "Icons/guild-bank.tga" passes, while "Icons/Bank.tga" (uppercase) and
            // "Icons/bank.png" fail.
            if (assets.Length == 0 || assets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != assets.Length
                || assets.Any(asset => !Regex.IsMatch(asset, @"^Icons/[a-z][a-z0-9-]*\.(svg|tga)$")))
                return new AddonInstallResult(false, false, "The addon asset manifest is invalid. Repair or reinstall PelleTia.", null);
            // Manifest entries are relative to Assets, so "Icons/x.svg" becomes
            // "Assets/Icons/x.svg".
            files = [.. files, .. assets.Select(asset => $"Assets/{asset}")];
        }
        // All files are checked before any copy starts, so a broken package leaves the installed
        // addon untouched.
        if (!files.All(path => File.Exists(Path.Combine(sourceRoot, path))))
            return new AddonInstallResult(false, false, "The installed addon package is missing. Repair or reinstall PelleTia.", null);
        var target = Path.Combine(retail, "Interface", "AddOns", "AltaBexGuildAudit");
        Directory.CreateDirectory(target);
        var changed = false;
        foreach (var relative in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.Combine(sourceRoot, relative);
            var destination = Path.Combine(target, relative);
            // Pattern matching binds tighter than &&. The three import files are therefore copied
            // only when absent, and an existing import file is never overwritten by the package.
            if (relative is "AltaBexChapterImport.lua" or "AltaBexCharacterImport.lua" or "AltaBexRaffleImport.lua" && File.Exists(destination)) continue;
            if (!File.Exists(destination) || !await FilesMatchAsync(source, destination, cancellationToken))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // The copy goes to a ".update" file first and is then moved over the target, so an
                // interrupted copy leaves a stray temp file rather than a truncated addon file.
                var temp = destination + ".update";
                File.Copy(source, temp, true);
                File.Move(temp, destination, true);
                changed = true;
            }
        }
        // The version is read here, before the companion step, so it is also reported when the
        // companion package is missing.
        var version = ReadInstalledVersion(retail);
        const string message = "Addon installed or updated. Reload WoW to activate it.";
        if (configuration.InstallDungeonMadness && configuration.GameVersion != WowGame.Forever)
        {
            var companionSource = Path.Combine(sourceRoot, "AltaBexDungeonMadness");
            string[] companionFiles =
            [
                "AltaBexDungeonMadness.toc", "Assembly.lua", "UI.lua",
                "Assets/Icons/events.tga", "Assets/Icons/invite.tga",
                "Assets/Icons/refresh.tga", "Assets/Icons/whisper.tga",
                "Assets/Icons/previous.tga", "Assets/Icons/next.tga"
            ];
            // A missing companion package fails the whole result but still reports whether the
            // Guild Audit files changed.
            if (!companionFiles.All(file => File.Exists(Path.Combine(companionSource, file))))
                return new AddonInstallResult(false, changed, "Guild Audit updated, but Dungeon Madness package is missing. Repair Companion.", version);
            var companionTarget = Path.Combine(retail, "Interface", "AddOns", "AltaBexDungeonMadness");
            Directory.CreateDirectory(companionTarget);
            foreach (var relative in companionFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var source = Path.Combine(companionSource, relative);
                var destination = Path.Combine(companionTarget, relative);
                if (!File.Exists(destination) || !await FilesMatchAsync(source, destination, cancellationToken))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Copy(source, destination + ".update", true);
                    File.Move(destination + ".update", destination, true); changed = true;
                }
            }
        }
        return new AddonInstallResult(true, changed, changed ? message : "Addon is already up to date.", version);
    }
    /// <summary>
    /// Returns null when the .toc file is absent. Returns "Unknown" when the file exists but has no
    /// "## Version:" line. A null directory is treated as an empty path.
    /// </summary>
    public string? ReadInstalledVersion(string retailDirectory)
    {
        var toc = Path.Combine(retailDirectory ?? "", "Interface", "AddOns", "AltaBexGuildAudit", "AltaBexGuildAudit.toc");
        if (!File.Exists(toc)) return null;
        // Multiline and case-insensitive, so the match is any line starting "## Version:". The
        // captured text is trimmed.
        var match = Regex.Match(File.ReadAllText(toc), @"(?mi)^##\s*Version:\s*(.+)$");
        return match.Success ? match.Groups[1].Value.Trim() : "Unknown";
    }

    private static async Task<bool> FilesMatchAsync(string left, string right, CancellationToken cancellationToken)
    {
        // Comparing sizes first skips hashing whenever the lengths already differ.
        if (new FileInfo(left).Length != new FileInfo(right).Length) return false;
        await using var leftStream = File.OpenRead(left);
        await using var rightStream = File.OpenRead(right);
        var leftHash = await System.Security.Cryptography.SHA256.HashDataAsync(leftStream, cancellationToken);
        var rightHash = await System.Security.Cryptography.SHA256.HashDataAsync(rightStream, cancellationToken);
        return leftHash.AsSpan().SequenceEqual(rightHash);
    }
}
