namespace PatchVault.Core.Platform;

/// <summary>
/// Reads Task Manager's StartupApproved value for a startup entry.
/// </summary>
public static class StartupApproval
{
    /// <summary>
    /// The first byte carries the switch: even (02, 06) is on, odd (03, 07) is switched off. A
    /// missing or empty value means Task Manager has never been used on it, so it is on.
    /// </summary>
    public static bool IsDisabled(byte[]? value) => value is { Length: > 0 } && (value[0] & 1) == 1;
}
