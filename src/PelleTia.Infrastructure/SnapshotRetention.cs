/*
 * Removes excess uploaded snapshot records and deletes their archive and processed copies from the
 * ingestion directory. Only files under that directory are deleted, and only when no other record
 * still points at them.
 */
using PelleTia.Core;
using System.IO;

namespace PelleTia.Infrastructure;

internal static class SnapshotRetention
{
    internal const int CompletedSnapshotsToKeep = 5;

    internal static int Prune(List<QueueRecord> records, string ingestionDirectory, int retentionDays, int maximumSnapshots)
    {
        // The trailing separator keeps a sibling folder that shares a name prefix from passing the
        // StartsWith check.
        string root = Path.GetFullPath(ingestionDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Records are sorted newest first before grouping, so each game version keeps its most
        // recent uploads up to the maximum, drops those older than the retention days and returns
        // the rest.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-retentionDays);
        // With a maximum of 5 and seven recent uploads for one game version, the entries at index
        // 5 and 6 are selected.
        var extras = records.Where(x => x.Status.Equals("Uploaded", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.QueuedUtc)
            .GroupBy(x => x.GameVersion)
            .SelectMany(group => group.Where((x, index) => index >= maximumSnapshots || x.QueuedUtc < cutoff))
            .ToArray();
        static bool SamePath(string? path, string full) => !string.IsNullOrWhiteSpace(path) && Path.GetFullPath(path).Equals(full, StringComparison.OrdinalIgnoreCase);
        void DeleteCopy(string? path, QueueRecord owner)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string full = Path.GetFullPath(path);
            // A file is kept while it is any record's source, or another record's archive or
            // processed copy.
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !records.Any(x => SamePath(x.SourcePath, full) || (!ReferenceEquals(x, owner) && (SamePath(x.ArchivePath, full) || SamePath(x.ProcessedPath, full))))) File.Delete(full);
        }

        int removed = 0;
        foreach (QueueRecord record in extras)
        {
            try
            {
                DeleteCopy(record.ArchivePath, record);
                DeleteCopy(record.ProcessedPath, record);
                // The record is dropped only after both deletions succeed. Because removal happens
                // inside the loop, the last record sharing a file can delete it.
                records.Remove(record);
                removed++;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return removed;
    }
}
