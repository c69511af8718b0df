using System.IO;

namespace PatchVault.App.Updates;

/// <summary>
/// What to hand Velopack about where this copy lives.
/// </summary>
/// <remarks>
/// A Velopack install runs this copy from its <c>current</c> folder. When an
/// executable of the same name sits one level above it, that one is the stable
/// path, and anything that must keep naming one file has to name that one.
/// </remarks>
public static class VelopackPaths
{
    const string VersionedFolderName = "current";

    /// <summary>
    /// The same-named executable one level above the <c>current</c> folder, when
    /// there is one. The caller's own path otherwise, so on an unpackaged
    /// build this changes nothing.
    /// </summary>
    public static string StableExecutablePath()
    {
        var own = Environment.ProcessPath ?? string.Empty;
        // If the process path is unknown, the empty string is returned unchanged.
        if (own.Length == 0) return own;

        var parent = Path.GetDirectoryName(own);
        // The folder name is Velopack's; it is compared without regard to case.
        if (parent is null || !string.Equals(
                Path.GetFileName(parent), VersionedFolderName, StringComparison.OrdinalIgnoreCase))
            return own;

        var root = Path.GetDirectoryName(parent);
        if (root is null) return own;

        // For example, …\current\PatchVault.exe becomes …\PatchVault.exe, the name the install
        // keeps across versions.
        var stable = Path.Combine(root, Path.GetFileName(own));
        // Without that sibling file, the running path is the only one there is.
        return File.Exists(stable) ? stable : own;
    }
}
