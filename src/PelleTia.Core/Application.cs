/*
 * Holds the shared records for saved-variables files, snapshot previews and raffle sync data, plus
 * a codec that writes a raffle download as a Lua assignment and constants naming the two supported
 * game versions.
 */
using System.Text.Json;

namespace PelleTia.Core;

public sealed record SavedVariablesFile(string Account, string Path, DateTimeOffset LastWriteUtc, long Length, string GameVersion = WowGame.Retail);
public sealed record SnapshotPreview(
    string Account,
    string GuildName,
    string GuildRealm,
    string Character,
    DateTimeOffset CapturedUtc,
    long SourceBytes,
    string ValidationStatus,
    IReadOnlyDictionary<string, int> SectionCounts,
    string ArchivePath,
    string ProcessedPath);

public sealed record RaffleDownload(
    string ActorId,
    string GameVersion,
    long SyncedAt,
    IReadOnlyList<RaffleScope> Scopes,
    IReadOnlyList<RaffleData> Records,
    IReadOnlyDictionary<string, RaffleSyncResult> Results,
    IReadOnlyDictionary<string, IReadOnlyList<RaffleEntry>>? Entries = null,
    IReadOnlyDictionary<string, IReadOnlyList<RaffleDraw>>? Draws = null);
public sealed record RaffleSyncResult(string State, string Message);
public sealed record RaffleQueuedMutation(string ActorId, string GameVersion, RaffleMutation Mutation);

public static class RaffleCodec
{
    /// <summary>
    /// Web defaults give camelCase property names, so the Lua table keys follow that casing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string ToLua(RaffleDownload download)
    {
        // Serializing to a JsonElement first lets PlayerCharacterCodec.Literal build the Lua value
        // from a generic JSON tree.
        var json = JsonSerializer.SerializeToElement(download, Json);
        return "-- Authoritative raffle snapshot and sync results.\nAltaBexRaffleImports = " + PlayerCharacterCodec.Literal(json) + "\n";
    }
}

public static class WowGame
{
    public const string Retail = "retail";
    public const string Forever = "forever";
    public const string ForeverDefaultDirectory = @"C:\Program Files (x86)\World of Warcraft_classic_beta_";

    /// <summary>
    /// The match is exact and case-sensitive, so null, "Retail" or any other string is invalid.
    /// </summary>
    public static bool IsValid(string? game) => game == Retail || game == Forever;
    /// <summary>
    /// Any value other than Forever, including invalid ones, is treated as retail here and in
    /// IdentityPrefix.
    /// </summary>
    public static string Label(string game) => game == Forever ? "WoW Forever" : "WoW Retail";
    public static string IdentityPrefix(string game) => game == Forever ? "forever:" : "";
}
