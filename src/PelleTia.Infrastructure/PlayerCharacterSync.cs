/*
 * Carries pending character edits from WoW SavedVariables to a web API and writes the downloaded
 * character links back as a Lua file in the addon folder. ReadEdits pulls entries flagged pending
 * and keeps those whose game version and region match their section key. SyncAsync gathers edits
 * from every SavedVariables file found and uploads at most one edit per region. It then downloads
 * profiles for four regions and replaces the import file. Regions whose edits cannot be uploaded
 * are reported in the returned message instead of thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelleTia.Core;

namespace PelleTia.Infrastructure;

public sealed class PlayerCharacterSync
{
     /// <summary>
     /// Requests use relative URIs, so this client needs a BaseAddress.
     /// </summary>
     HttpClient client;
     IWowDiscoveryService discovery;
     public PlayerCharacterSync(HttpClient client, IWowDiscoveryService discovery) { this.client = client; this.discovery = discovery; }

     public static IReadOnlyList<PlayerCharacterEdit> ReadEdits(string lua, string game)
     {
          var result = new List<PlayerCharacterEdit>();
          foreach (var section in SavedVariablesProcessor.ReadPlayerCharacters(lua))
               if (section.Value is JsonObject node && node["pending"]?.GetValue<bool>() == true)
               {
                    var clone = (JsonObject)node.DeepClone();
                    // An object-shaped manualCharacters is turned into an array of its values in
                    // property order, and a missing one becomes an empty array, so deserialization
                    // always sees an array.
                    if (clone["manualCharacters"] is JsonObject manual)
                         clone["manualCharacters"] = new JsonArray(manual.Select(x => x.Value?.DeepClone()).ToArray());
                    clone["manualCharacters"] ??= new JsonArray();
                    // A null result throws and aborts reading every remaining section.
                    var edit = clone.Deserialize<PlayerCharacterEdit>(PlayerCharacterCodec.Json) ??
                         throw new InvalidDataException("Invalid character edits.");
                    // For game G and region "eu", the section key must be exactly "G:eu";
                    // mismatches and invalid scopes are skipped silently.
                    if (edit.GameVersion != game || section.Key != game + ":" + edit.Region || !PlayerCharacterCodec.ValidScope(edit.GameVersion, edit.Region)) continue;
                    result.Add(edit);
               }
          return result;
     }

     public async Task<string> SyncAsync(CompanionConfiguration config, CancellationToken token = default)
     {
          // Both checks fail before any file is read or request sent.
          var selected = WowDiscoveryService.ResolveDirectory(config.ActiveDirectory, config.GameVersion) ?? throw new InvalidOperationException("Select a valid WoW folder first.");
          var target = Path.Combine(selected, "Interface", "AddOns", "AltaBexGuildAudit", "AltaBexCharacterImport.lua");
          if (!File.Exists(target)) throw new InvalidOperationException("Update the addon before syncing characters.");

          var edits = new List<PlayerCharacterEdit>();
          foreach (var file in discovery.FindSavedVariables(selected, config.GameVersion))
               edits.AddRange(ReadEdits(await File.ReadAllTextAsync(file.Path, token), config.GameVersion));
          var rejected = new List<string>();
          foreach (var scope in edits.GroupBy(e => e.Region))
          {
               // Identical edits (same MutationId) found in several accounts collapse to one; two
               // different edits for a region reject that region.
               var unique = scope.DistinctBy(e => e.MutationId).ToArray();
               if (unique.Length != 1) { rejected.Add(scope.Key + ": different pending edits in multiple WoW accounts; sync those accounts separately."); continue; }
               var edit = unique[0];
               var current = await client.GetFromJsonAsync<PlayerCharacterDownload>($"api/v1/player-characters?gameVersion={config.GameVersion}&region={scope.Key}", PlayerCharacterCodec.Json, token)
                    ?? throw new InvalidDataException("No character profile returned.");
               // An empty ProfileId skips the ownership check.
               if (edit.ProfileId.Length > 0 && current.Own.ProfileId != edit.ProfileId) { rejected.Add(scope.Key + ": edits belong to another website account; sign into that account to upload them."); continue; }
               using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/player-characters");
               request.Content = JsonContent.Create(edit, options: PlayerCharacterCodec.Json);
               request.Headers.Add("X-AltaBex-Client", "Companion");
               using var response = await client.SendAsync(request, token);
               // A failed upload records the server's message, or the status code if none, and the
               // loop continues with the next region.
               if (!response.IsSuccessStatusCode) rejected.Add(scope.Key + ": " + ((await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken: token))?["message"]?.GetValue<string>() ?? $"HTTP {(int)response.StatusCode}"));
          }

          var profiles = new Dictionary<string, PlayerCharacterProfile>();
          var guilds = new Dictionary<string, Dictionary<string, GuildCharacterLink>>();
          // All four regions are downloaded whatever was uploaded; a scope mismatch throws before
          // the Lua file is touched, and guild entries from later regions replace earlier ones
          // with the same key.
          foreach (var region in new[] { "us", "eu", "kr", "tw" })
          {
               var current = await client.GetFromJsonAsync<PlayerCharacterDownload>($"api/v1/player-characters?gameVersion={config.GameVersion}&region={region}", PlayerCharacterCodec.Json, token) ?? throw new InvalidDataException("No character links returned.");
               if (current.Own.GameVersion != config.GameVersion || current.Own.Region != region) throw new InvalidDataException("Character profile scope mismatch.");
               profiles[config.GameVersion + ":" + region] = current.Own;
               foreach (var rows in current.Guilds) guilds[rows.Key] = rows.Value;
          }
          // The temporary file plus overwriting move replaces the import file in one step; the
          // game reads it only after /reload.
          await File.WriteAllTextAsync(target + ".tmp", PlayerCharacterCodec.ToLua(new PlayerCharacterImports(profiles, guilds)), token);
          File.Move(target + ".tmp", target, overwrite: true);
          return "Character links downloaded; /reload in WoW to apply. " + (rejected.Count > 0 ? "Unsaved local edits were kept: " + string.Join("; ", rejected) : "Your saved character choices are synced.");
     }
}
