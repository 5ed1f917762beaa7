/*
 * Describes one queued capture for an account: where its file came from, was archived and was
 * processed, its Sha256 text, when it was captured and queued, and guild, character and
 * per-section counts. Status is the only settable member, and the seven required members must be
 * given when the record is created.
 */
namespace PelleTia.Core;
public sealed class QueueRecord
{
    public required string Id { get; init; }
    public required string Account { get; init; }
    public required string SourcePath { get; init; }
    public required string ArchivePath { get; init; }
    public required string Sha256 { get; init; }
    public required DateTimeOffset CapturedUtc { get; init; }
    public required DateTimeOffset QueuedUtc { get; init; }
    public string GameVersion { get; init; } = WowGame.Retail;
    public string ProcessedPath { get; init; } = "";
    public string GuildName { get; init; } = "";
    public string GuildRealm { get; init; } = "";
    public string Character { get; init; } = "";
    public int SchemaVersion { get; init; } = 1;
    public IReadOnlyDictionary<string, int> SectionCounts { get; init; } =
        new Dictionary<string, int>();
    public string ValidationStatus { get; init; } = "Valid";
    public string Status { get; set; } = "Pending";
}
