/*
 * Stores one configuration object as indented JSON in a data directory, by default under local
 * application data. Loading returns a fresh default when the file is absent or holds JSON null.
 * Saving writes a temporary file and then moves it over the real one.
 */
using System.Text.Json;
using PelleTia.Core;

namespace PelleTia.Infrastructure;

public sealed class JsonConfigurationStore : IConfigurationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string DataDirectory { get; }
    private string ConfigurationPath => Path.Combine(DataDirectory, "configuration.json");

    public JsonConfigurationStore(string? dataDirectory = null)
    {
        DataDirectory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleTia");
        Directory.CreateDirectory(DataDirectory);
    }

    public async Task<CompanionConfiguration> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file yields defaults, but malformed JSON throws a JsonException.
        if (!File.Exists(ConfigurationPath)) return new CompanionConfiguration();
        await using var stream = File.OpenRead(ConfigurationPath);
        return await JsonSerializer.DeserializeAsync<CompanionConfiguration>(stream, JsonOptions, cancellationToken)
            ?? new CompanionConfiguration();
    }

    public async Task SaveAsync(CompanionConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // Created again in case the directory was removed after construction.
        Directory.CreateDirectory(DataDirectory);
        var temporaryPath = ConfigurationPath + ".tmp";
        // The block closes the stream before the move, which needs the file closed.
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, configuration, JsonOptions, cancellationToken);
        }
        // Overwriting by move means an interrupted serialization leaves the previous configuration
        // intact.
        File.Move(temporaryPath, ConfigurationPath, true);
    }
}
