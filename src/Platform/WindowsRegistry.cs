/*
 * Reads string values and subkey names from the current-user or local-machine hive for Core's
 * registry interface. A missing key, a missing or non-string value, and security, access or IO
 * failures all get the same answer: null or an empty list instead of an exception.
 */
using Microsoft.Win32;
using PatchVault.Core.Platform;
using System.Runtime.Versioning;
using System.Security;

namespace PatchVault.App.Platform;

/// <summary>
/// The real registry, behind Core's <see cref="IRegistry"/> seam.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistry : IRegistry
{
    public static readonly WindowsRegistry Instance = new();

    public string? GetStringValue(RegistryHive hive, string keyPath, string valueName)
    {
        try
        {
            using var key = Open(hive).OpenSubKey(keyPath);
            return key?.GetValue(valueName) as string;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string keyPath)
    {
        try
        {
            using var key = Open(hive).OpenSubKey(keyPath);
            return key?.GetSubKeyNames() ?? [];
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// Every hive other than CurrentUser, not only LocalMachine, is read from LocalMachine.
    /// </summary>
    static RegistryKey Open(RegistryHive hive) =>
        hive == RegistryHive.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
}
