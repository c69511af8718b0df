using Microsoft.Win32;

namespace PatchVault.Core.Platform;

/// <summary>
/// The registry reads the install search makes. A missing key, a missing value and a value
/// that cannot be read all answer the same: null or an empty list.
/// </summary>
public interface IRegistry
{
    string? GetStringValue(RegistryHive hive, string keyPath, string valueName);

    IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string keyPath);
}
