namespace PatchVault.App.Platform;

/// <summary>Whether PatchVault starts with Windows, as Windows itself would decide it.</summary>
public enum AutoStartState
{
    On,
    Off,

    /// <summary>The Run entry may exist, but Task Manager has switched it off.</summary>
    DisabledByUser,
}
