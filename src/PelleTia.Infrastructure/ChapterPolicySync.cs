/*
 * Synchronises chapter policies between the local SavedVariables files, the server API and the
 * addon's chapter import Lua file. The newest local policy per key is gathered and, when upload is
 * enabled, posted to the server if its revision is newer. The server's full policy set is then
 * re-downloaded and written as Lua for the addon to load after /reload. SavedVariables files are
 * only read, never written.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelleTia.Core;
using System.Text.Json.Nodes;

namespace PelleTia.Infrastructure;

public sealed class ChapterPolicySync(HttpClient client, IWowDiscoveryService discovery)
{
    public async Task<string> SyncAsync(CompanionConfiguration config, CancellationToken token = default)
    {
        var retail = WowDiscoveryService.ResolveDirectory(config.ActiveDirectory, config.GameVersion)
            ?? throw new InvalidOperationException("Select a valid WoW folder first.");
        var target = Path.Combine(retail, "Interface", "AddOns", "AltaBexGuildAudit", "AltaBexChapterImport.lua");
        // Requires the addon .toc to exist, so the import file is only written into an installed
        // addon folder.
        if (!File.Exists(Path.Combine(Path.GetDirectoryName(target)!, "AltaBexGuildAudit.toc")))
            throw new InvalidOperationException("Install the updated addon before syncing chapter rules.");
        var chapters = await client.GetFromJsonAsync<Chapter[]>("api/v1/chapters", token) ?? [];
        // Chapters for other game versions are dropped, so keys from another version never find a
        // chapter to upload to.
        chapters = [.. chapters.Where(c => c.GameVersion == config.GameVersion)];
        var downloaded = await client.GetFromJsonAsync<Dictionary<string, ChapterPolicy>>($"api/v1/chapter-policies?gameVersion={config.GameVersion}", token) ?? [];
        var local = new Dictionary<string, ChapterPolicy>();
        foreach (var file in discovery.FindSavedVariables(retail, config.GameVersion))
        {
            var raw = await File.ReadAllTextAsync(file.Path, token);
            var document = new SavedVariablesProcessor().Process(raw, file.Account, "", file.LastWriteUtc);
            foreach (var policy in ReadPolicies(document.Json))
                if (!local.TryGetValue(policy.Key, out var old) || policy.Value.Revision > old.Revision) local[policy.Key] = policy.Value;
        }
        var uploaded = 0; var rejected = new List<string>();
        if (config.EnableDataUpload) foreach (var (key, policy) in local)
        {
            // A server revision equal to or above the local one is never overwritten. Equal
            // revisions are compared by their serialized JSON, and any difference is reported as a
            // conflict.
            if (downloaded.TryGetValue(key, out var server) && server.Revision >= policy.Revision)
            {
                if (server.Revision == policy.Revision && JsonSerializer.Serialize(server, ChapterPolicyCodec.Json) != JsonSerializer.Serialize(policy, ChapterPolicyCodec.Json))
                    rejected.Add($"{key}: same-version policy conflict; review the chapter rules before saving a new version");
                continue;
            }
            // SingleOrDefault throws if two chapters produce the same key.
            var chapter = chapters.SingleOrDefault(c => Key(c) == key);
            if (chapter is null) { rejected.Add($"{key}: chapter guild ID/region is not configured"); continue; }
            using var response = await client.PostAsJsonAsync($"api/v1/chapters/{chapter.Id:D}/policy", new ChapterPolicyEnvelope(key, policy), ChapterPolicyCodec.Json, token);
            if (response.IsSuccessStatusCode) uploaded++;
            else rejected.Add($"{key}: HTTP {(int)response.StatusCode} (rules were not uploaded)");
        }
        // Downloaded again so the staged file includes policies just uploaded in this run.
        downloaded = await client.GetFromJsonAsync<Dictionary<string, ChapterPolicy>>($"api/v1/chapter-policies?gameVersion={config.GameVersion}", token) ?? [];
        var lua = ChapterPolicyCodec.ToLua(downloaded);
        // Written to a .tmp file and then moved over the target, so the addon never sees a partly
        // written import file.
        await File.WriteAllTextAsync(target + ".tmp", lua, token);
        File.Move(target + ".tmp", target, true);
        return $"Uploaded {uploaded} chapter policy/policies; staged {downloaded.Count} for /reload. " +
            $"{(config.EnableDataUpload ? "" : "Upload is disabled; downloaded rules only. ")}" +
            (rejected.Count == 0 ? "SavedVariables were not modified." : string.Join("; ", rejected));
    }
    /// <summary>
    /// Builds the policy key as a numeric region code, a colon and the guild ID. For example,
    /// region "EU" with guild ID 123 gives "3:123". An unrecognised region gives ":123".
    /// </summary>
    private static string Key(Chapter chapter)
    {
        var region = chapter.Region.ToLowerInvariant() switch
        {
            "us" => "1", "kr" => "2", "eu" => "3", "tw" => "4", "cn" => "5", _ => ""
        };
        return $"{region}:{chapter.BlizzardGuildId}";
    }
    /// <summary>
    /// Reads sections.chapterPolicies from processed SavedVariables JSON. Entries with invalid
    /// keys, non-object values, malformed JSON shapes or failing IsValid are skipped silently.
    /// </summary>
    public static Dictionary<string, ChapterPolicy> ReadPolicies(string processedJson)
    {
        var result = new Dictionary<string, ChapterPolicy>();
        if (JsonNode.Parse(processedJson)?["sections"]?["chapterPolicies"] is not JsonObject policies) return result;
        foreach (var child in policies)
        {
            if (!ChapterPolicyCodec.ValidKey(child.Key) || child.Value is not JsonObject node) continue;
            if (node.DeepClone() is not JsonObject normalized) continue;
            // These sections may arrive as objects keyed by index. They are turned into arrays
            // ordered by numeric key, with non-numeric keys last. For example {"2":"b","1":"a"}
            // becomes ["a","b"].
            foreach (var section in new[] { "openRealms", "quietZones", "removedQuietZones" })
                if (normalized[section] is JsonObject map)
                    normalized[section] = new JsonArray([.. map
                        .OrderBy(p => int.TryParse(p.Key, out var index) ? index : int.MaxValue)
                        .Select(p => p.Value?.DeepClone())]);
            try { if (JsonSerializer.Deserialize<ChapterPolicy>(normalized, ChapterPolicyCodec.Json) is { } policy && policy.IsValid()) result[child.Key] = policy; }
            catch (JsonException) { }
        }
        return result;
    }
    /// <summary>
    /// GameVersion defaults to retail when it is not supplied.
    /// </summary>
    private sealed record Chapter(Guid Id, string BlizzardGuildId, string Region, string GameVersion = WowGame.Retail);
}
