/*
 * Locates game edition folders and per-account saved-variables files on disk. Candidate install
 * roots come from the constructor's searchRoots or, when none are given, from OS-specific default
 * locations plus WowGame.ForeverDefaultDirectory. Each candidate goes through ResolveDirectory,
 * which maps either an edition folder or its install root to an existing edition folder, or to
 * null. FindDirectories drops the nulls and duplicates and sorts what remains. FindSavedVariables
 * resolves the edition folder the same way, then collects AltaBexGuildAudit.lua from each account
 * folder under WTF/Account.
 */
using System.Collections;
using PelleTia.Core;

namespace PelleTia.Infrastructure;

public sealed class WowDiscoveryService(IEnumerable<string>? searchRoots = null) : IWowDiscoveryService
{
    public static string? ResolveRetailDirectory(string? selectedPath) => ResolveDirectory(selectedPath, WowGame.Retail);

    public IReadOnlyList<string> FindRetailDirectories() => FindDirectories(WowGame.Retail);

    /// <summary>
    /// Accepts the edition folder itself (its name ends with _retail_ or _classic_beta_) or the
    /// install root that holds it; returns the edition folder's full path, or null.
    /// </summary>
    public static string? ResolveDirectory(string? path, string gameVersion)
    {
        // An unrecognised gameVersion gives a null edition, so the method returns null rather than
        // throwing.
        var edition = gameVersion switch { WowGame.Retail => "_retail_", WowGame.Forever => "_classic_beta_", _ => null };
        if (string.IsNullOrWhiteSpace(path) || edition is null) return null;
        // Trimming the trailing separator lets GetFileName return the last folder name, e.g.
        // "D:\WoW\_retail_\" becomes "D:\WoW\_retail_", which then passes the suffix test.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (!Directory.Exists(full)) return null;
        if (Path.GetFileName(full).EndsWith(edition, StringComparison.OrdinalIgnoreCase)) return full;
        // Otherwise the path is treated as the install root, and the edition folder must sit
        // directly beneath it.
        var subfolder = Path.Combine(full, edition);
        return Directory.Exists(subfolder) ? subfolder : null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void AddWindowsRegistryPaths(List<string> candidates)
    {
        // Both registry views are read, and each non-blank InstallPath is added, so both may
        // contribute. Duplicates are removed later by Distinct.
        foreach (var name in new[] { @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft", @"SOFTWARE\Blizzard Entertainment\World of Warcraft" })
        {
            // OpenSubKey yields null for a missing key, and the null-conditional skips it.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name);
            if (key?.GetValue("InstallPath") is string path && !string.IsNullOrWhiteSpace(path)) candidates.Add(path);
        }
    }

    public IReadOnlyList<string> FindDirectories(string gameVersion)
    {
        // On Windows, paths that differ only in case collapse into one entry. Elsewhere the
        // comparison is exact.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Supplied searchRoots replace the defaults entirely, including the Forever default
        // directory. An empty collection therefore yields an empty list.
        return (searchRoots ?? DefaultCandidates().Append(WowGame.ForeverDefaultDirectory))
            .Select(path => ResolveDirectory(path, gameVersion))
            .OfType<string>()
            .Distinct(comparer)
            .OrderBy(x => x, comparer)
            .ToArray();
    }

    /// <summary>
    /// Candidates are only guesses and may not exist. ResolveDirectory later discards any that
    /// fail.
    /// </summary>
    private static IEnumerable<string> DefaultCandidates()
    {
        var candidates = new List<string>();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (OperatingSystem.IsWindows())
        {
            foreach (var root in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                     })
            {
                if (!string.IsNullOrWhiteSpace(root))
                {
                    candidates.Add(Path.Combine(root, "World of Warcraft"));
                }
            }

            // Each drive is wrapped in try/catch, so one unreadable drive does not stop the scan
            // of the others.
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }

                    foreach (var relative in new[]
                             {
                                 "World of Warcraft",
                                 "Games/World of Warcraft",
                                 "Blizzard/World of Warcraft",
                                 "Blizzard Games/World of Warcraft",
                                 "Program Files/World of Warcraft",
                                 "Program Files (x86)/World of Warcraft"
                             })
                    {
                        // Forward slashes are converted to the platform separator before the path
                        // is joined to the drive root.
                        candidates.Add(Path.Combine(drive.RootDirectory.FullName, relative.Replace('/', Path.DirectorySeparatorChar)));
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Guarded by the IsWindows branch, as the SupportedOSPlatform attribute on this method
            // requires.
            AddWindowsRegistryPaths(candidates);
        }
        else if (OperatingSystem.IsMacOS())
        {
            candidates.Add("/Applications/World of Warcraft");
            candidates.Add(Path.Combine(home, "Applications", "World of Warcraft"));
        }
        else
        {
            candidates.Add(Path.Combine(home, "Games", "World of Warcraft"));
            candidates.Add(Path.Combine(home, ".wine", "drive_c", "Program Files (x86)", "World of Warcraft"));
            candidates.Add(Path.Combine(home, "Games", "battlenet", "drive_c", "Program Files (x86)", "World of Warcraft"));
        }

        return candidates;
    }

    public IReadOnlyList<SavedVariablesFile> FindSavedVariables(string retailDirectory) => FindSavedVariables(retailDirectory, WowGame.Retail);

    /// <summary>
    /// Works for any gameVersion despite the parameter name. It returns an empty list when the
    /// edition folder or WTF/Account is missing.
    /// </summary>
    public IReadOnlyList<SavedVariablesFile> FindSavedVariables(string retailDirectory, string gameVersion)
    {
        var retail = ResolveDirectory(retailDirectory, gameVersion);
        if (retail is null)
        {
            return [];
        }

        var accounts = Path.Combine(retail, "WTF", "Account");
        if (!Directory.Exists(accounts))
        {
            return [];
        }

        // Each subfolder of Account is taken as an account name. Only accounts that contain the
        // file are kept.
        return Directory.EnumerateDirectories(accounts)
            .Select(account => new
            {
                Account = Path.GetFileName(account),
                Path = Path.Combine(account, "SavedVariables", "AltaBexGuildAudit.lua")
            })
            .Where(x => File.Exists(x.Path))
            .Select(x =>
            {
                // Size and last write time are read once, at enumeration time.
                var info = new FileInfo(x.Path);
                return new SavedVariablesFile(x.Account, x.Path, info.LastWriteTimeUtc, info.Length, gameVersion);
            })
            .OrderByDescending(x => x.LastWriteUtc)
            .ToArray();
    }
}
