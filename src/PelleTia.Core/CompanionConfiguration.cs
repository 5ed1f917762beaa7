/*
 * Holds persisted settings for two game profiles and derives per-game copies from them.
 * EnabledProfiles tests each game with IsGameEnabled. For each enabled game it yields a clone
 * whose GameVersion is set to that game, so ActiveDirectory on the clone resolves to that game's
 * folder.
 */
using System.Text.Json.Serialization;

namespace PelleTia.Core;

/// <summary>
/// Settings persisted for the local companion process.
/// </summary>
public sealed class CompanionConfiguration
{
    public string GameVersion { get; set; } = WowGame.Retail;
    public bool? RetailEnabled { get; set; }
    public bool? ForeverEnabled { get; set; }
    /// <summary>
    /// An explicit flag wins. Otherwise Retail is on when its directory is set or it is selected,
    /// and Forever is on when it is selected or its directory differs from the default. Any other
    /// name gives false.
    /// </summary>
    public bool IsGameEnabled(string game) => game == WowGame.Retail ? RetailEnabled ?? (!string.IsNullOrWhiteSpace(WowRetailDirectory)||GameVersion==WowGame.Retail) : game == WowGame.Forever && (ForeverEnabled ?? (GameVersion==WowGame.Forever||(!string.IsNullOrWhiteSpace(WowForeverDirectory)&&WowForeverDirectory!=WowGame.ForeverDefaultDirectory)));
    /// <summary>
    /// MemberwiseClone is shallow, so the copy shares reference-type values with the original.
    /// Unknown names throw before any copy is made.
    /// </summary>
    public CompanionConfiguration ForGame(string game){if(!WowGame.IsValid(game))throw new ArgumentException("Unknown game profile.",nameof(game));var copy=(CompanionConfiguration)MemberwiseClone();copy.GameVersion=game;return copy;}public IEnumerable<CompanionConfiguration> EnabledProfiles(){foreach(var game in new[]{WowGame.Retail,WowGame.Forever})if(IsGameEnabled(game))yield return ForGame(game);}
    public string WowForeverDirectory { get; set; } = WowGame.ForeverDefaultDirectory;
    public string WowRetailDirectory { get; set; } = "";
    /// <summary>
    /// Derived from GameVersion, so it is left out of the serialized settings.
    /// </summary>
    [JsonIgnore]
    public string ActiveDirectory => GameVersion==WowGame.Forever ? WowForeverDirectory : WowRetailDirectory;
    public bool InstallAddonAutomatically { get; set; } = true;
    public bool InstallDungeonMadness { get; set; }
    public bool EnableDataUpload { get; set; }
    public bool MonitorSavedVariables { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public int ScanIntervalSeconds { get; set; } = 15;
    public int LocalRetentionDays { get; set; } = 90;
    public int MaximumLocalSnapshots { get; set; } = 5;
}
