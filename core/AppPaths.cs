namespace PatchVault.Core;

/// <summary>
/// Where PatchVault keeps its own files: settings, the token, the outbox, the history and the logs.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// %LOCALAPPDATA%\PatchVault: local rather than roaming, because the token is protected for this
    /// PC and the watched folders are this PC's.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetEnvironmentVariable("LOCALAPPDATA") is { Length: > 0 } local
            ? local
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PatchVault");
}
