/*
 * Contract for installing or updating the addon and reading its installed version.
 */
namespace PelleTia.Core;

public interface IAddonManager
{
    Task<AddonInstallResult> InstallOrUpdateAsync(CompanionConfiguration configuration, CancellationToken cancellationToken = default);
    string ReadInstalledVersion(string retailDirectory);
}
