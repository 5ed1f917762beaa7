/*
 * Tests the saved-variables pipeline. WowDiscoveryService finds each account's file, and
 * JsonIngestionQueue archives and queues it. SavedVariablesProcessor parses the Lua-like text into
 * sections and a guild and character identity, and strips sections for guild upload. Retention
 * trims uploaded records and their archive copies. Each test uses its own temporary store.
 */
using System.Text.Json;
using PelleTia.Core;
using PelleTia.Infrastructure;

namespace PelleTia.Tests;

public class IngestionTests
{
    private static ProcessedSnapshotResult Process(string lua) => new SavedVariablesProcessor().Process(lua, "ALPHA", "", DateTimeOffset.UtcNow);

    [Fact]
    public async Task ScanQueuesTheValidAccountArchivesTheInvalidOneAndSkipsRepeats()
    {
        var root = Wow.Folder(("ALPHA", Wow.ValidLua), ("BRAVO", Wow.InvalidLua));
        var store = new JsonConfigurationStore(Wow.Temp());
        var queue = new JsonIngestionQueue(store);
        var files = new WowDiscoveryService().FindSavedVariables(root);
        var results = new Dictionary<string, IngestionResult>();
        // Results are keyed by account so each file's outcome can be checked by name.
        foreach (var file in files) results[file.Account] = await queue.ImportAsync(file);

        Assert.True(results["ALPHA"].Imported);
        // The invalid file is refused yet still archived, so its archive path exists while only
        // ALPHA is queued.
        Assert.False(results["BRAVO"].Imported);
        Assert.Contains("archived but validation failed", results["BRAVO"].Message);
        Assert.True(File.Exists(results["BRAVO"].ArchivePath));
        var record = Assert.Single(await queue.ReadAsync());
        Assert.Equal(("ALPHA", "AltaBex", "Argent Dawn", "Pending"), (record.Account, record.GuildName, record.GuildRealm, record.Status));
        Assert.True(File.Exists(record.ProcessedPath));

        // The same unchanged file imported again queues nothing and reports no changes.
        var again = await queue.ImportAsync(files.Single(f => f.Account == "ALPHA"));
        Assert.Equal((false, "ALPHA: no changes since the last import."), (again.Imported, again.Message));
        var preview = await queue.GetLatestPreviewAsync();
        // The latest preview matches the queued record's guild, realm and archive, with the
        // character read from the valid file.
        Assert.Equal(("AltaBex", "Argent Dawn", "Pelle-ArgentDawn", record.ArchivePath), (preview.GuildName, preview.GuildRealm, preview.Character, preview.ArchivePath));
    }

    /// <summary>
    /// Text without the AltaBexGuildAuditDB table, or with a function call such as loadstring or
    /// os.execute, is refused with InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("Other = {}")]
    [InlineData("AltaBexGuildAuditDB = { a = loadstring(\"x\") }")]
    [InlineData("AltaBexGuildAuditDB = {}; os.execute(\"x\")")]
    public void ProcessorRejectsCode(string lua) => Assert.Throws<InvalidDataException>(() => Process(lua));

    [Fact]
    public void ProcessorReadsDataCountsSectionsAndTakesIdentityFromRosterThenBank()
    {
        // The roster wins over the bank for identity, and the later snapshot is used (capturedAt
        // 2, also listed last), giving New, R and its member B.
        var roster = Process("""
            -- comment
            AltaBexGuildAuditDB = {
              roster = { snapshots = {
                { capturedAt = 1, guildName = "Old", realm = "R", members = { { name = "A" } } },
                { capturedAt = 2, guildName = "New", realm = "R", members = { { name = "B" } } } } },
              bank = { transactions = { 1, 2, 3 }, snapshots = { { guildName = "Bank", guildRealm = "S", scannedBy = "Teller" } } },
              chat = 'it\'s \065', lottery = { -1.5e2, true, nil, [10] = false },
            };
            """);
        Assert.Equal(("New", "R", "B"), (roster.GuildName, roster.GuildRealm, roster.Character));
        // The chat string counts as 1. Lottery counts 4 although it holds a nil and an index-10
        // entry. The bank's 3 matches its transactions, not its snapshots.
        Assert.Equal(new Dictionary<string, int> { ["bank"] = 3, ["chat"] = 1, ["lottery"] = 4, ["roster"] = 2 }, roster.SectionCounts);
        // Escapes are resolved: \' and \065 come out in the JSON as plain characters.
        Assert.Equal("it's A", JsonDocument.Parse(roster.Json).RootElement.GetProperty("sections").GetProperty("chat").GetString());

        // With no roster, the identity comes from the bank snapshot's guildName, guildRealm and
        // scannedBy.
        var bank = Process("AltaBexGuildAuditDB = { bank = { snapshots = { { guildName = \"Bank\", guildRealm = \"S\", scannedBy = \"Teller\" } } } }");
        Assert.Equal(("Bank", "S", "Teller"), (bank.GuildName, bank.GuildRealm, bank.Character));
    }

    [Fact]
    public void GuildUploadStripsCharacterAndRaffleSectionsOnly()
    {
        // Stripping playerCharacters and raffleSync rewrites the table in one form: bracketed
        // keys, list items numbered from "1", escaped quotes and a trailing newline.
        Assert.Equal("AltaBexGuildAuditDB = {[\"roster\"]={[\"1\"]=\"a\\\"b\"}}\n",
            SavedVariablesProcessor.ForGuildUpload("AltaBexGuildAuditDB = { roster = { 'a\"b' }, playerCharacters = {}, raffleSync = {} }"));
        const string plain = "AltaBexGuildAuditDB = { roster = {} }";
        // Text with neither section comes back as the same string instance, not a rewritten copy.
        Assert.Same(plain, SavedVariablesProcessor.ForGuildUpload(plain));
    }

    [Fact]
    public async Task RetentionKeepsFiveUploadedPerGameAndOnlyDeletesUnsharedCopiesUnderTheRoot()
    {
        var store = new JsonConfigurationStore(Wow.Temp());
        var queue = new JsonIngestionQueue(store);
        var ingestion = Path.Combine(store.DataDirectory, "ingestion");
        var outside = Path.Combine(Wow.Temp(), "outside.lua");
        File.WriteAllText(outside, "");
        string Copy(string name) { var path = Path.Combine(ingestion, name); File.WriteAllText(path, ""); return path; }
        // Age sets both the Id and how many days ago the record was queued, so a larger Id is
        // older.
        QueueRecord Record(int age, string status, string archive, string game = "retail") => new()
        {
            Id = age.ToString(), Account = "A", SourcePath = "", ArchivePath = archive, Sha256 = "", Status = status, GameVersion = game,
            CapturedUtc = DateTimeOffset.UtcNow, QueuedUtc = DateTimeOffset.UtcNow.AddDays(-age)
        };
        // Records 1-5 are the five newest retail uploads. Record 6 points outside the root, 7
        // shares record 1's archive, 8 has a lowercase status, 9 is pending and 10 belongs to
        // another game.
        var records = Enumerable.Range(1, 5).Select(age => Record(age, "Uploaded", Copy($"{age}.lua"))).ToList();
        records.AddRange([Record(6, "Uploaded", outside), Record(7, "Uploaded", records[0].ArchivePath), Record(8, "uploaded", Copy("8.lua")),
            Record(9, "Pending", Copy("9.lua")), Record(10, "Uploaded", Copy("10.lua"), "forever")]);
        File.WriteAllText(Path.Combine(ingestion, "queue.json"), JsonSerializer.Serialize(records));

        // Records 6, 7 and 8 are removed, as uploads beyond the five newest for retail; lowercase
        // uploaded still counts. Record 9 is pending, and 10 is the only forever record.
        Assert.Equal(3, await queue.ApplyRetentionAsync(90, 5));
        Assert.Equal(["1", "2", "3", "4", "5", "9", "10"], (await queue.ReadAsync()).Select(r => r.Id));
        // Archives outside the ingestion folder, or still used by a kept record, stay on disk,
        // while record 8's own copy is deleted.
        Assert.True(File.Exists(outside) && File.Exists(records[0].ArchivePath));
        Assert.False(File.Exists(records[7].ArchivePath));

        // The configured count and age apply too; pending records stay however old they are.
        Assert.Equal(2, await queue.ApplyRetentionAsync(9, 4));
        // Record 5 falls outside the four newest retail uploads, and record 10 is 10 days old
        // against a limit of 9, giving the 2 removed.
        Assert.Equal(["1", "2", "3", "4", "9"], (await queue.ReadAsync()).Select(r => r.Id));
    }
}
