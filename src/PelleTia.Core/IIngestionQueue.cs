/*
 * Contract for importing saved-variables files, reading queued records, previewing the latest
 * snapshot and building a diagnostic report.
 */
namespace PelleTia.Core;

public interface IIngestionQueue
{
    Task<IngestionResult> ImportAsync(SavedVariablesFile file, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<QueueRecord>> ReadAsync(CancellationToken cancellationToken = default);
    Task<SnapshotPreview> GetLatestPreviewAsync(CancellationToken cancellationToken = default);
    Task<string> CreateDiagnosticReportAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Retention takes both an age limit in days and a cap on snapshot count.
    /// </summary>
    Task<int> ApplyRetentionAsync(int retentionDays, int maximumSnapshots, CancellationToken cancellationToken = default);
}
