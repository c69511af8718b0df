using System.Text.Json;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Platform;

namespace PatchVault.Core.Settings;

/// <summary>
/// Loads and saves <see cref="AppSettings"/> as JSON.
/// </summary>
public sealed class SettingsStore(IFileSystem fileSystem, string? path = null, ILog? log = null)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private readonly ILog _log = log ?? NullLog.Instance;

    public string Path { get; } = path ?? System.IO.Path.Combine(AppPaths.Root, "settings.json");

    /// <summary>
    /// A missing file gives the defaults. So does one that cannot be read, after a warning, so a
    /// damaged file never stops the app from starting.
    /// </summary>
    public AppSettings Load() => JsonFile.Read<AppSettings>(fileSystem, Path, _log, Json) ?? new AppSettings();

    public void Save(AppSettings settings) =>
        fileSystem.WriteAllText(Path, JsonSerializer.Serialize(settings, Json));
}
