/*
 * Keeps an on-disk JSON queue of imported SavedVariables snapshots, archiving each raw copy and a
 * processed JSON form under the data directory's "ingestion" folder. ImportAsync copies the source
 * to a temporary file and hashes that copy with SHA-256. It skips the import when the queue
 * already has the same game version, account and hash; otherwise it archives, processes and
 * prepends a record, then rewrites queue.json. Every read or write of queue.json holds a semaphore
 * shared through QueueFileCoordinator, so read-modify-write cycles do not interleave within the
 * process. Files are written to a temporary name and then moved into place.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using PelleTia.Core;

namespace PelleTia.Infrastructure;

public sealed class JsonIngestionQueue : IIngestionQueue
{
    /// <summary>
    /// Indented output keeps queue.json readable, and case-insensitive matching lets records load
    /// even if property casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly string dataDirectory;
    private readonly string queuePath;
    /// <summary>
    /// The semaphore is static and shared, so separate instances of this class still take turns; it
    /// coordinates only within one process.
    /// </summary>
    private readonly SemaphoreSlim gate = QueueFileCoordinator.Gate;
    private readonly ISavedVariablesProcessor processor;

    /// <summary>
    /// The folder is created up front so later path combinations can assume it exists.
    /// </summary>
    public JsonIngestionQueue(IConfigurationStore configurationStore, ISavedVariablesProcessor? processor = null)
    {
        dataDirectory = Path.Combine(configurationStore.DataDirectory, "ingestion");
        queuePath = Path.Combine(dataDirectory, "queue.json");
        this.processor = processor ?? new SavedVariablesProcessor();
        Directory.CreateDirectory(dataDirectory);
    }

    public async Task<IngestionResult> ImportAsync(SavedVariablesFile file, CancellationToken token = default)
    {
        var account = file.Account;
        // These checks run before taking the gate: an unknown version throws, while a vanished
        // file returns a non-success result.
        if (!WowGame.IsValid(file.GameVersion)) throw new InvalidDataException("Unknown WoW game version.");
        if (!File.Exists(file.Path)) return new IngestionResult(false, "SavedVariables file disappeared before it could be read.");

        // Cancellation during the wait throws before the try, so the gate is not released without
        // being taken; inside, any IOException from copying, hashing, moving or writing the queue
        // becomes a non-success result instead of an exception.
        await gate.WaitAsync(token);
        try
        {
            var archiveDirectory = Path.Combine(dataDirectory, "archive", file.GameVersion, Safe(account));
            Directory.CreateDirectory(archiveDirectory);
            var temporary = Path.Combine(archiveDirectory, $"capture-{Guid.NewGuid():N}.tmp");
            // ReadWrite and Delete sharing let the copy open a file the game may still hold open;
            // the hash is taken from the copy, so it matches exactly the archived bytes.
            await using (var source = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            await using (var destination = File.Create(temporary)) await source.CopyToAsync(destination, token);

            string hash;
            await using (var hashStream = File.OpenRead(temporary))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(hashStream, token)).ToLowerInvariant();
            var queue = (await ReadInternalAsync(token)).ToList();
            // The whole queue is searched, and accounts differing only in case ("Main" and "main")
            // count as the same.
            if (queue.Any(x => x.GameVersion == file.GameVersion && x.Sha256 == hash && x.Account.Equals(account, StringComparison.OrdinalIgnoreCase)))
            {
                File.Delete(temporary);
                return new IngestionResult(false, account + ": no changes since the last import.", hash);
            }

            // The name joins the capture time to the second with the first 12 hex characters of
            // the hash, e.g. "yyyyMMdd-HHmmss-" plus 12 hex digits plus ".lua"; an existing file
            // with that name is replaced.
            var archivePath = Path.Combine(archiveDirectory, $"{file.LastWriteUtc:yyyyMMdd-HHmmss}-{hash[..12]}.lua");
            File.Move(temporary, archivePath, overwrite: true);
            ProcessedSnapshotResult processed;
            try { processed = processor.Process(await File.ReadAllTextAsync(archivePath, token), account, hash, file.LastWriteUtc); }
            catch (InvalidDataException ex) { return new IngestionResult(false, account + ": snapshot archived but validation failed: " + ex.Message, hash, archivePath); }
            var processedDirectory = Path.Combine(dataDirectory, "processed", file.GameVersion, Safe(account));
            Directory.CreateDirectory(processedDirectory);
            var processedPath = Path.Combine(processedDirectory, $"{file.LastWriteUtc:yyyyMMdd-HHmmss}-{hash[..12]}.json");
            await AtomicText(processedPath, processed.Json, token);
            // Inserting at index 0 keeps the newest record first in queue.json.
            queue.Insert(0, new QueueRecord
            {
                Id = Guid.NewGuid().ToString("N"), Account = account, GameVersion = file.GameVersion,
                SourcePath = file.Path, ArchivePath = archivePath, ProcessedPath = processedPath, Sha256 = hash, CapturedUtc = file.LastWriteUtc, QueuedUtc = DateTimeOffset.UtcNow,
                GuildName = processed.GuildName, GuildRealm = processed.GuildRealm, Character = processed.Character, SchemaVersion = processed.SchemaVersion,
                SectionCounts = processed.SectionCounts, ValidationStatus = "Valid"
            });
            await WriteInternalAsync(queue, token);
            return new IngestionResult(true, account + ": validated and queued a structured snapshot.", hash, archivePath);
        }
        catch (IOException ex) { return new IngestionResult(false, account + ": WoW is writing the file; retrying later. " + ex.Message); }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<QueueRecord>> ReadAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try { return await ReadInternalAsync(token); }
        finally { gate.Release(); }
    }

    public async Task<SnapshotPreview?> GetLatestPreviewAsync(CancellationToken token = default)
    {
        // The latest record is chosen by QueuedUtc, not by its position in the file.
        var latest = (await ReadAsync(token)).OrderByDescending(x => x.QueuedUtc).FirstOrDefault();
        if (latest is null) return null;
        // A missing archive reports a size of 0 rather than failing.
        var bytes = File.Exists(latest.ArchivePath) ? new FileInfo(latest.ArchivePath).Length : 0;
        return new SnapshotPreview(latest.Account, latest.GuildName, latest.GuildRealm, latest.Character, latest.CapturedUtc, bytes, latest.ValidationStatus, latest.SectionCounts, latest.ArchivePath, latest.ProcessedPath);
    }

    public async Task<string> CreateDiagnosticReportAsync(CancellationToken token = default)
    {
        var queue = await ReadAsync(token);
        // The name resolves only to the second, so two reports in the same second replace each
        // other through the overwriting move.
        var path = Path.Combine(dataDirectory, $"diagnostics-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.json");
        var report = new
        {
            generatedUtc = DateTimeOffset.UtcNow, companionVersion = "PelleTia", runtimeVersion = Environment.Version.ToString(),
            operatingSystem = Environment.OSVersion.ToString(), dataDirectory,
            snapshots = queue.Select(x => new { x.Id, x.Account, x.Sha256, x.CapturedUtc, x.QueuedUtc, x.Status, x.ValidationStatus, x.SchemaVersion, x.GuildName, x.GuildRealm, x.SectionCounts, rawArchivePresent = File.Exists(x.ArchivePath), processedArchivePresent = File.Exists(x.ProcessedPath) })
        };
        await AtomicText(path, JsonSerializer.Serialize(report, JsonOptions), token);
        return path;
    }

    public async Task<int> ApplyRetentionAsync(int retentionDays, int maximumSnapshots, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            var queue = (await ReadInternalAsync(token)).ToList();
            // Prune edits the list in place and returns how many entries it dropped; the queue is
            // rewritten only when that count is above zero.
            var removed = SnapshotRetention.Prune(queue, dataDirectory, retentionDays, maximumSnapshots);
            if (removed > 0) await WriteInternalAsync(queue, token);
            return removed;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Callers must already hold the gate; a missing file or a JSON null both yield an empty list.
    /// </summary>
    private async Task<IReadOnlyList<QueueRecord>> ReadInternalAsync(CancellationToken token)
    {
        if (!File.Exists(queuePath)) return [];
        await using var stream = File.OpenRead(queuePath);
        return await JsonSerializer.DeserializeAsync<List<QueueRecord>>(stream, JsonOptions, token) ?? [];
    }
    private async Task WriteInternalAsync(IReadOnlyList<QueueRecord> rows, CancellationToken token) => await AtomicText(queuePath, JsonSerializer.Serialize(rows, JsonOptions), token);
    private static async Task AtomicText(string path, string content, CancellationToken token)
    {
        // The temporary file sits beside the target, and the move with overwrite replaces the
        // target in one step, so readers never see a half-written file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // UTF8Encoding(false) writes no byte-order mark.
        await File.WriteAllTextAsync(temp, content, new System.Text.UTF8Encoding(false), token);
        File.Move(temp, path, overwrite: true);
    }
    /// <summary>
    /// Strips characters invalid in file names plus both slash kinds, so an account like "a/b"
    /// becomes "ab"; an empty result becomes "Unknown".
    /// </summary>
    private static string Safe(string value) { var x = new string(value.Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '/' && c != '\\').ToArray()); return string.IsNullOrEmpty(x) ? "Unknown" : x; }
}
