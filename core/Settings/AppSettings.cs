namespace PatchVault.Core.Settings;

/// <summary>
/// What the user chose, kept in Root\settings.json.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The name this PC pairs under; null until one is chosen.</summary>
    public string? DeviceName { get; set; }

    /// <summary>The service's address; blank means the built-in one.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>WoW folders the user picked, searched before any the PC reports.</summary>
    public List<string> WowRoots { get; set; } = [];

    public bool StartWithWindows { get; set; }
}
