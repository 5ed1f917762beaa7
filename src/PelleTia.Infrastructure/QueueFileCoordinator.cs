/*
 * Holds a single-slot, process-wide semaphore that JsonIngestionQueue instances share for
 * queue-file access.
 */
namespace PelleTia.Infrastructure;

internal static class QueueFileCoordinator
{
    internal static readonly SemaphoreSlim Gate = new(1, 1);
}
