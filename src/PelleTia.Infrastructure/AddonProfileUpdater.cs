/*
 * Runs the addon install or update once for every enabled profile and collects one result per
 * profile, tagged with its game version. A failure in one profile is turned into a failed result,
 * so the remaining profiles are still processed.
 */
using PelleTia.Core;

namespace PelleTia.Infrastructure;

/// <summary>
/// Pairs a profile's game version with its install outcome so callers can report per profile.
/// </summary>
public sealed record ProfileAddonUpdate(string GameVersion, AddonInstallResult Result);

public sealed class AddonProfileUpdater
{
    private readonly IAddonManager manager;
    public AddonProfileUpdater(IAddonManager manager) => this.manager = manager;
    public async Task<IReadOnlyList<ProfileAddonUpdate>> UpdateAsync(
        CompanionConfiguration configuration, CancellationToken token = default)
    {
        var results = new List<ProfileAddonUpdate>();
        foreach (var profile in configuration.EnabledProfiles())
        {
            token.ThrowIfCancellationRequested();
            AddonInstallResult result;
            try { result = await manager.InstallOrUpdateAsync(profile, token); }
            // A user cancellation is not a folder failure: rethrow it.
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) { result = new AddonInstallResult(false, false, exception.Message, null); }
            results.Add(new ProfileAddonUpdate(profile.GameVersion, result));
        }
        return results;
    }
}
