/*
 * Reads queued raffle changes from WoW SavedVariables Lua files, posts each one to the raffle web
 * API, and writes a fresh server snapshot with per-operation results into the addon's import Lua
 * file. SyncAsync drives the flow: it fetches a snapshot to learn the signed-in actor, gathers
 * operations from every SavedVariables file through ReadOperations, and posts them once per
 * mutation ID. It then fetches the snapshot again and checks that the actor and game version are
 * unchanged before writing. The SavedVariables files are only read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleTia.Core;

namespace PelleTia.Infrastructure;

public sealed class RaffleSync(HttpClient client, IWowDiscoveryService discovery)
{
    public static IReadOnlyList<RaffleQueuedMutation> ReadOperations(string lua, string game)
    {
        var saved = SavedVariablesProcessor.ReadRaffleChanges(lua);
        // With no "operations" object there is nothing queued, so the result is an empty list
        // rather than an error.
        if (saved["operations"] is not JsonObject operations) return [];
        var ops = new List<RaffleQueuedMutation>();
        foreach (var pair in operations)
            if (pair.Value is JsonObject op)
            {
                var node = (JsonObject)op.DeepClone();
                // A prizes value stored as an object is replaced by an array of its values, in key
                // enumeration order, so it can deserialize as a list.
                if (node["mutation"]?["data"]?["prizes"] is JsonObject prizes) node["mutation"]!["data"]!["prizes"] = new JsonArray(prizes.Select(p => p.Value?.DeepClone()).ToArray());
                var queued = node.Deserialize<RaffleQueuedMutation>(RaffleCodec.Json) ?? throw new InvalidDataException("Invalid pending raffle operation.");
                // An entry is kept only when it belongs to the requested game and its table key
                // equals its own MutationId; any other entry is dropped silently.
                if (queued.GameVersion == game && queued.Mutation.MutationId.ToString() == pair.Key) ops.Add(queued);
            }
        return ops;
    }

    public async Task<string> SyncAsync(CompanionConfiguration config, CancellationToken token = default)
    {
        var directory = WowDiscoveryService.ResolveDirectory(config.ActiveDirectory, config.GameVersion) ?? throw new InvalidOperationException("Select a valid WoW folder first.");
        var target = Path.Combine(directory, "Interface", "AddOns", "AltaBexGuildAudit", "AltaBexRaffleImport.lua");
        if (!File.Exists(target)) throw new InvalidOperationException("Update the addon before syncing raffles.");
        var download = await client.GetFromJsonAsync<RaffleDownload>("api/v1/raffles?gameVersion=" + config.GameVersion, RaffleCodec.Json, token) ?? throw new InvalidDataException("No raffle snapshot returned.");
        var actorId = download.ActorId;
        var operations = new List<RaffleQueuedMutation>();
        foreach (var file in discovery.FindSavedVariables(directory, config.GameVersion)) operations.AddRange(ReadOperations(await File.ReadAllTextAsync(file.Path, token), config.GameVersion));
        var results = new Dictionary<string, RaffleSyncResult>();
        foreach (var group in operations.GroupBy(o => o.Mutation.MutationId))
        {
            var first = group.First(); var id = group.Key.ToString();
            // The same ID can come from several files. Identical copies are posted once, but
            // copies whose serialized forms differ are marked as a conflict and not sent.
            if (group.Select(x => JsonSerializer.Serialize(x, RaffleCodec.Json)).Distinct().Count() != 1) { results[id] = new RaffleSyncResult("conflict", "Different queued content uses the same operation ID. Review the local changes."); continue; }
            // Only changes queued by the account returned in the first snapshot are posted.
            if (first.ActorId != download.ActorId) { results[id] = new RaffleSyncResult("failed", "Sign in to the website account that queued this change."); continue; }
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/raffles/mutations") { Content = JsonContent.Create(first.Mutation, options: RaffleCodec.Json) };
            request.Headers.Add("X-AltaBex-Client", "Companion");
            using var response = await client.SendAsync(request, token);
            if (response.IsSuccessStatusCode) { var receipt = await response.Content.ReadFromJsonAsync<RaffleReceipt>(RaffleCodec.Json, token); results[id] = new RaffleSyncResult("accepted", receipt?.Message ?? "Accepted."); continue; }
            // The generic detail is replaced by the server's "message" field when the body is
            // JSON; a body that is not JSON keeps the generic text.
            var body = await response.Content.ReadAsStringAsync(token); var detail = $"HTTP {(int)response.StatusCode}; local operation retained."; try { detail = JsonNode.Parse(body)?["message"]?.GetValue<string>() ?? detail; } catch (JsonException) { }
            // For example, 409 becomes conflict, 503 becomes pending and 400 becomes failed.
            results[id] = new RaffleSyncResult(response.StatusCode == HttpStatusCode.Conflict ? "conflict" : (int)response.StatusCode >= 500 ? "pending" : "failed", detail);
        }
        download = await client.GetFromJsonAsync<RaffleDownload>("api/v1/raffles?gameVersion=" + config.GameVersion, RaffleCodec.Json, token) ?? throw new InvalidDataException("No authoritative raffle snapshot returned.");
        if (download.ActorId != actorId) throw new InvalidDataException("The signed-in account changed during sync. Retry in the correct account; local work is retained.");
        if (download.GameVersion != config.GameVersion) throw new InvalidDataException("Raffle game profile mismatch.");
        // The file is written to a temporary path and then moved over the target, so the addon
        // never reads a partly written file.
        await File.WriteAllTextAsync(target + ".tmp", RaffleCodec.ToLua(download with { Results = results }), token); File.Move(target + ".tmp", target, true);
        return $"Raffles synced: {results.Count(p => p.Value.State == "accepted")} accepted, {results.Count(p => p.Value.State != "accepted")} pending/failed/conflicted. /reload in WoW to apply. Local SavedVariables were kept.";
    }
}
