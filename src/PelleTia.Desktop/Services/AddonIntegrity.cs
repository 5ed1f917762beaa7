using PelleTia.Core;
using PelleTia.Infrastructure;

namespace PelleTia.Desktop.Services;

public static class AddonIntegrity
{
    /// <summary>
    /// Adopts an installed Guild Audit (and Dungeon Madness beside it when the configuration asks
    /// for it) by bringing it in line with the packaged addon. A folder without the addon is left
    /// to the regular install.
    /// </summary>
    public static async Task EnsureMatchingPairAsync(CompanionConfiguration configuration, CancellationToken token = default)
    {
        var manager = new AddonManager();
        var directory = WowDiscoveryService.ResolveDirectory(configuration.ActiveDirectory, configuration.GameVersion);
        if (directory is null || manager.ReadInstalledVersion(directory) is null) return;
        var result = await manager.InstallOrUpdateAsync(configuration, token);
        if (!result.Success) throw new InvalidOperationException(result.Message);
    }
}
