using System.Text.Json;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Platform;

namespace PatchVault.Core;

/// <summary>
/// Reads and writes the app's own JSON files. A file that is missing or cannot be read gives
/// null, after a warning for the latter, so a damaged file never stops the app.
/// </summary>
internal static class JsonFile
{
    public static T? Read<T>(IFileSystem fileSystem, string path, ILog log, JsonSerializerOptions? options = null)
        where T : class
    {
        try
        {
            return fileSystem.FileExists(path) ? JsonSerializer.Deserialize<T>(fileSystem.ReadAllText(path), options) : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            log.Warn($"Could not read {path}; starting from the defaults.", e);
            return null;
        }
    }

    /// <summary>Saves <paramref name="value"/>; a failure is logged, and what is in memory holds.</summary>
    public static void TryWrite<T>(IFileSystem fileSystem, string path, T value, ILog log)
    {
        try
        {
            fileSystem.WriteAllText(path, JsonSerializer.Serialize(value));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn($"Could not save {path}.", e);
        }
    }
}
