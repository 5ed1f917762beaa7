/*
 * Contract for asynchronously loading and saving the companion configuration, and exposing its
 * data directory.
 */
namespace PelleTia.Core;

public interface IConfigurationStore
{
    string DataDirectory { get; }
    Task<CompanionConfiguration> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CompanionConfiguration configuration, CancellationToken cancellationToken = default);
}
