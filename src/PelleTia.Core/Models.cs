/*
 * Shared data shapes for the core: character records with a normalized lookup key and validation,
 * profile and edit snapshots that carry revision numbers, guild main/alt links, and a contract for
 * finding game directories and saved-variables files.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PelleTia.Core;

public sealed record IngestionResult(bool Imported, string Message, string ContentHash = "", string ArchivePath = "");

public interface IWowDiscoveryService
{
    IReadOnlyList<string> FindRetailDirectories();
    IReadOnlyList<SavedVariablesFile> FindSavedVariables(string retailDirectory);

    /// <summary>
    /// The version-aware overloads fall back to the retail methods and ignore gameVersion, so an
    /// implementer needs only to supply the two retail lookups.
    /// </summary>
    IReadOnlyList<string> FindDirectories(string gameVersion) => FindRetailDirectories();
    IReadOnlyList<SavedVariablesFile> FindSavedVariables(string directory, string gameVersion) => FindSavedVariables(directory);
}

public sealed record PlayerCharacter(string Name, string Realm, string Source = "manual", int Level = 0)
{
    public string Key => CharacterKey(Name, Realm);

    /// <summary>
    /// Name and realm are trimmed, NFC-normalized and lowercased invariantly, and the realm also
    /// loses whitespace, straight or curly apostrophes and hyphens, so ("Thrall ", "Argent Dawn")
    /// gives "thrall-argentdawn".
    /// </summary>
    public static string CharacterKey(string name, string realm) =>
        $"{name.Trim().Normalize(NormalizationForm.FormC).ToLowerInvariant()}-{Regex.Replace(realm.Trim().Normalize(NormalizationForm.FormC), @"[\s'’\-]", "").ToLowerInvariant()}";

    /// <summary>
    /// Names allow only letters and combining marks, up to 48 characters, while realms may also
    /// hold digits, spaces, hyphens and both apostrophe forms, up to 80 characters.
    /// </summary>
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(Name)
        && Name.Length <= 48
        && Regex.IsMatch(Name, @"^[\p{L}\p{M}]+$")
        && !string.IsNullOrWhiteSpace(Realm)
        && Realm.Length <= 80
        && Regex.IsMatch(Realm, @"^[\p{L}\p{M}\p{N} '\-’]+$");
}

public sealed record PlayerCharacterProfile(
    string ProfileId,
    string GameVersion,
    string Region,
    long Revision,
    string MainKey,
    IReadOnlyList<PlayerCharacter> Characters,
    long BlizzardSyncedAt = 0,
    string MutationId = "");

public sealed record PlayerCharacterEdit(
    string ProfileId,
    string GameVersion,
    string Region,
    long BaseRevision,
    string MainKey,
    IReadOnlyList<PlayerCharacter> ManualCharacters,
    string MutationId);

public sealed record GuildCharacterLink(string? Main, string Source, IReadOnlyList<string> Alts);
