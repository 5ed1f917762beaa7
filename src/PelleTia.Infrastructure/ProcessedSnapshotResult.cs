/*
 * Carries processed snapshot JSON with schema version, guild, character, section counts.
 */
namespace PelleTia.Infrastructure;

public sealed record ProcessedSnapshotResult(string Json, int SchemaVersion, string GuildName, string GuildRealm, string Character, IReadOnlyDictionary<string, int> SectionCounts);
