using System;
using System.Linq;
using System.Reflection;

namespace PatchVault.App.Views;

/// <summary>
/// The version a user installs, read from the assembly itself.
/// </summary>
internal static class AppVersion
{
    /// <summary>"0.2.0" - the release number, without build metadata.</summary>
    public static string Display { get; } = Read();

    /// <summary>
    /// Runs once, when Display is first used; the result is cached for the process.
    /// </summary>
    private static string Read()
    {
        Assembly asm = typeof(AppVersion).Assembly;
        string? informational = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;

        // An empty informational version counts as missing and falls through to the assembly
        // version.
        if (!string.IsNullOrEmpty(informational))
        {
            // "0.2.0+b3f2c1d09a...": build metadata is noise for a user.
            int plus = informational.IndexOf('+', StringComparison.Ordinal);
            // "0.2.0+abc" gives "0.2.0"; a value with no '+' is returned whole.
            return plus < 0 ? informational : informational[..plus];
        }

        // Without an informational version, fall back to the assembly version as "0.2.0".
        return asm.GetName().Version?.ToString(3) ?? "unknown";
    }
}
