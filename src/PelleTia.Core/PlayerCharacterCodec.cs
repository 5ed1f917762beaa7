/*
 * Turns player character link data into Lua source that assigns one table to
 * AltaBexCharacterImports. Each ToLua overload serializes its record to a JsonElement with the
 * web-default options, which produce camelCase names. Literal then walks that element recursively,
 * writing objects as tables with bracketed string keys and arrays as positional tables. Strings
 * and keys are written as escaped bytes, so their content never needs Lua quoting rules.
 */
using System.Text.Json;
namespace PelleTia.Core;
public sealed record PlayerCharacterDownload(
    PlayerCharacterProfile Own,
    IReadOnlyDictionary<string, Dictionary<string, GuildCharacterLink>> Guilds);
public sealed record PlayerCharacterImports(
    IReadOnlyDictionary<string, PlayerCharacterProfile> Profiles,
    IReadOnlyDictionary<string, Dictionary<string, GuildCharacterLink>> Guilds);
public static class PlayerCharacterCodec
{
    /// <summary>
    /// The region check is case-sensitive against four lowercase codes, so "US" fails.
    /// </summary>
    public static bool ValidScope(string game, string region) =>
        WowGame.IsValid(game) && new[] { "us", "eu", "kr", "tw" }.Contains(region);
    public static string ToLua(PlayerCharacterDownload value) =>
        "-- Player character links from Companion. Applied after /reload.\nAltaBexCharacterImports = " + Literal(JsonSerializer.SerializeToElement(value, Json)) + "\n";
    public static string ToLua(PlayerCharacterImports value) =>
        "-- Player character links from Companion. Applied after /reload.\nAltaBexCharacterImports = " + Literal(JsonSerializer.SerializeToElement(value, Json)) + "\n";
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static string Quote(string value) =>
        "\"" + string.Concat(System.Text.Encoding.UTF8.GetBytes(value).Select(b => "\\" + b.ToString("D3"))) + "\"";
    public static string Literal(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", from p in value.EnumerateObject() select "[" + Quote(p.Name) + "]=" + Literal(p.Value)) + "}",
        JsonValueKind.Array => "{" + string.Join(",", value.EnumerateArray().Select(Literal)) + "}",
        JsonValueKind.String => Quote(value.GetString()!),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => "nil"
    };
}
