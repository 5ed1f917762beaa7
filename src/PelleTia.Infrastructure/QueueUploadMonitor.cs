/*
 * A background loop waits 15 seconds between ticks and runs an upload pass on each one. Each pass
 * reads the JSON queue file under the data directory's ingestion folder and posts eligible records
 * to api/v1/snapshots, oldest first. It then writes the changed statuses back through a temporary
 * file and prunes old snapshots. The shared gate from QueueFileCoordinator lets only one holder
 * work on the queue file at a time. The pass stops at the first send whose response it does not
 * classify, so later records wait for the next pass.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelleTia.Core;

namespace PelleTia.Infrastructure;

/// <summary>Sends processed local SavedVariables snapshots to the installation's control API.</summary>
public sealed class QueueUploadMonitor : IDisposable
{
    /// <summary>
    /// Output is indented, and queue records are read without regard to property-name case.
    /// </summary>
    private static readonly JsonSerializerOptions options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly IConfigurationStore configurationStore;
    private readonly HttpClient client;
    private readonly Func<bool> isAuthenticated;
    private readonly string queuePath;
    /// <summary>
    /// The first tick arrives 15 seconds after construction, not at once.
    /// </summary>
    private readonly PeriodicTimer timer = new(TimeSpan.FromSeconds(15));
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// This is a static semaphore shared with other queue-file users rather than one owned by this
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim gate = QueueFileCoordinator.Gate;

    /// <summary>Uploads queued addon snapshots automatically while the desktop app is running.</summary>
    public QueueUploadMonitor(IConfigurationStore configurationStore, CompanionSession session) : this(configurationStore, session.Client, () => session.IsAuthenticated)
    {
    }

    internal QueueUploadMonitor(
        IConfigurationStore configurationStore,
        HttpClient client,
        Func<bool> isAuthenticated)
    {
        this.configurationStore = configurationStore;
        this.client = client;
        this.isAuthenticated = isAuthenticated;
        queuePath = Path.Combine(configurationStore.DataDirectory, "ingestion", "queue.json");
        // The loop starts from the constructor and runs until Dispose cancels the stopping token;
        // the returned task is not kept.
        _ = RunAsync(stopping.Token);
    }

    private async Task RunAsync(CancellationToken token)
    {
        // Cancellation from Dispose ends the loop; any other failure ends only that pass, so the
        // next tick tries again.
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed, which also ends the
            // loop.
            while (await timer.WaitForNextTickAsync(token))
            {
                try { await UploadPendingAsync(token); }
                catch (Exception) when (!token.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>Attempts one upload pass. Records that fail remain local and queued for the next pass.</summary>
    public async Task<QueueUploadResult> UploadPendingAsync(CancellationToken token = default)
    {
        // A zero timeout means the call never waits: if anyone else holds the gate, the pass
        // returns with Ready false and does nothing.
        if (!await gate.WaitAsync(0, token))
            return new QueueUploadResult(false, 0, 0, 0, "Queue is busy. Try again in a moment.");
        try
        {
            var configuration = await configurationStore.LoadAsync(token);
            if (!isAuthenticated())
                return new QueueUploadResult(false, 0, 0, 0, "Sign in before uploading.");
            if (!configuration.EnableDataUpload)
                return new QueueUploadResult(false, 0, 0, 0, "Upload is disabled. Check Allow guild data upload.");
            // A missing queue file still counts as Ready, with zero counts.
            if (!File.Exists(queuePath))
                return new QueueUploadResult(true, 0, 0, 0, "No queue file exists yet.");
            List<QueueRecord>? items;
            await using (var read = File.OpenRead(queuePath))
                items = await JsonSerializer.DeserializeAsync<List<QueueRecord>>(read, options, token);
            items ??= [];
            // Only Pending and Authentication failed records are sent, so Uploaded, Skipped and
            // Missing archive records are never retried.
            var pending = items.Where(x => x.Status.Equals("Pending", StringComparison.OrdinalIgnoreCase)
                || x.Status.Equals("Authentication failed", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.QueuedUtc).ToArray();
            var uploaded = 0;
            var skipped = 0;
            var failed = 0;
            var changed = false;
            string lastMessage = "";
            // The statuses reached so far are written even when a read fails or the pass is
            // cancelled partway, so uploaded records are not sent again.
            try
            {
                foreach (var record in pending)
                {
                    // A record whose archive file is gone is marked and counted as failed, and the
                    // pass moves on to the next record.
                    if (!File.Exists(record.ArchivePath))
                    {
                        record.Status = "Missing archive";
                        changed = true;
                        failed++;
                        continue;
                    }
                    var raw = await File.ReadAllTextAsync(record.ArchivePath, token);
                    // The raw archive is reduced by ForGuildUpload before sending; processedText
                    // is null when the processed file does not exist.
                    var capturedText = SavedVariablesProcessor.ForGuildUpload(raw);
                    var processed = File.Exists(record.ProcessedPath) ? await File.ReadAllTextAsync(record.ProcessedPath, token) : null;
                    var payload = new
                    {
                        account = record.Account,
                        gameVersion = record.GameVersion,
                        guildName = record.GuildName,
                        guildRealm = record.GuildRealm,
                        region = "",
                        characterRealm = Realm(record.Character),
                        characterName = record.Character,
                        capturedUtc = record.CapturedUtc,
                        capturedText,
                        processedText = processed,
                        processorVersion = "1.0"
                    };
                    // The relative URI is resolved against the client's BaseAddress.
                    using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/snapshots")
                    {
                        Content = JsonContent.Create(payload)
                    };
                    try
                    {
                        using var response = await client.SendAsync(request, token);
                        if (response.IsSuccessStatusCode)
                        {
                            record.Status = "Uploaded";
                            changed = true;
                            uploaded++;
                            continue;
                        }
                        else if (await IsUnregisteredGuildAsync(response, token))
                        {
                            record.Status = "Skipped - unregistered guild";
                            changed = true;
                            skipped++;
                            continue;
                        }
                        else
                        {
                            // Only 401 and 403 change the record's status, and those records are
                            // retried on later passes; other HTTP errors leave the status
                            // unchanged.
                            lastMessage = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                            {
                                record.Status = "Authentication failed";
                                changed = true;
                                failed++;
                            }
                        }
                    }
                    catch (HttpRequestException exception)
                    {
                        lastMessage = exception.Message;
                    }
                    catch (TaskCanceledException) when (!token.IsCancellationRequested)
                    {
                        lastMessage = "Request timed out.";
                    }
                    // Any response or exception not handled above ends the pass, so no later
                    // record is sent after a failure.
                    break;
                }
            }
            finally
            {
                if (changed)
                {
                    // The queue is written to a temporary file and then moved over the original,
                    // so the whole file is replaced in one move. CancellationToken.None lets this
                    // save finish even when the pass is being cancelled.
                    var temporaryPath = queuePath + ".upload.tmp";
                    await using (var temporary = File.Create(temporaryPath))
                        await JsonSerializer.SerializeAsync(temporary, items, options, CancellationToken.None);
                    File.Move(temporaryPath, queuePath, true);
                }
            }
            // Prune returns how many entries it removed; the queue is rewritten only when that
            // number is above zero, and this write does honour the token.
            if (SnapshotRetention.Prune(items, Path.GetDirectoryName(queuePath), configuration.LocalRetentionDays, configuration.MaximumLocalSnapshots) > 0)
            {
                var temporaryPath = queuePath + ".upload.tmp";
                await using (var temporary = File.Create(temporaryPath))
                    await JsonSerializer.SerializeAsync(temporary, items, options, token);
                File.Move(temporaryPath, queuePath, true);
            }
            // For example, 2 of 3 uploaded gives "Uploaded 2 of 3 pending snapshots." With none
            // uploaded after a 500, it gives "No upload completed. HTTP 500" followed by the
            // reason phrase.
            var message = uploaded > 0
                ? $"Uploaded {uploaded} of {pending.Length} pending snapshot{(pending.Length == 1 ? "" : "s")}."
                : pending.Length == 0 ? "No pending snapshots to upload." : $"No upload completed. {lastMessage}".Trim();
            // Any skipped record replaces the message above with one that counts uploads and
            // skips.
            if (skipped > 0)
                message = $"Uploaded {uploaded}; skipped {skipped} unregistered guild snapshot(s). {lastMessage}".Trim();
            // Failed counts only missing archives and authentication failures, not other HTTP
            // errors or exceptions.
            return new QueueUploadResult(true, pending.Length, uploaded, failed, message);
        }
        finally
        {
            // Releasing the gate in finally keeps an exception or cancellation from leaving it
            // held, which would make every later pass report busy.
            gate.Release();
        }
    }

    private static async Task<bool> IsUnregisteredGuildAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Only a 404 whose content type is application/problem+json is examined; anything else
        // counts as an ordinary failure.
        if (response.StatusCode != System.Net.HttpStatusCode.NotFound
            || !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/problem+json", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            using var document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(token), cancellationToken: token);
            // The body must be a JSON object whose code property is the string
            // guild_not_registered.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && code.GetString() == "guild_not_registered";
        }
        catch (JsonException)
        {
            // A malformed body is not treated as an unregistered guild, so the pass stops as it
            // would for any other failure.
            return false;
        }
    }

    /// <summary>
    /// The realm is taken as the text after the first hyphen: "Name-Realm" gives "Realm", "A-B-C"
    /// gives "B-C", and null or a name without a hyphen gives "".
    /// </summary>
    private static string Realm(string name)
    {
        var text = name ?? "";
        var index = text.IndexOf('-');
        return index >= 0 ? text[(index + 1)..] : "";
    }

    public void Dispose()
    {
        // Cancelling first interrupts both the tick wait and any running pass before the timer and
        // token source are disposed.
        stopping.Cancel();
        timer.Dispose();
        stopping.Dispose();
    }
}

/// <summary>One upload pass.</summary>
public sealed record QueueUploadResult(bool Ready, int PendingBefore, int Uploaded, int Failed, string Message);
