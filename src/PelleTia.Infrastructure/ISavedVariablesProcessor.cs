/*
 * Defines the contract that turns saved-variables Lua text into a processed snapshot result.
 */
namespace PelleTia.Infrastructure;

public interface ISavedVariablesProcessor
{
    ProcessedSnapshotResult Process(string lua, string account, string sha256, DateTimeOffset capturedUtc);
}
