using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace PatchVault.Core.Security;

/// <summary>
/// What pairing gave this PC: the token the service accepts and what it was given for.
/// </summary>
public sealed class StoredToken
{
    public required string Token { get; init; }

    public string? Account { get; init; }

    public string? Device { get; init; }

    public long PairedAtUnix { get; init; }
}

public interface ITokenStore
{
    /// <summary>False when this PC is not paired, or the stored token cannot be read.</summary>
    bool TryLoad(out StoredToken? token);

    void Save(StoredToken token);

    void Clear();
}

public static class TokenStores
{
    /// <summary>The token file in the data folder.</summary>
    [SupportedOSPlatform("windows")]
    public static ITokenStore CreateDefault() => new ProtectedFileTokenStore(Path.Combine(AppPaths.Root, "token.bin"));
}

/// <summary>
/// Keeps the token in one file encrypted with DPAPI for the Windows user, so a copy of the file
/// is no use on another account or PC.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectedFileTokenStore(string path) : ITokenStore
{
    /// <summary>Ties the blob to this app: another program's DPAPI data does not open as ours.</summary>
    private static readonly byte[] Entropy = "PatchVault.Token"u8.ToArray();

    public bool TryLoad(out StoredToken? token)
    {
        token = null;
        try
        {
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            token = JsonSerializer.Deserialize<StoredToken>(clear);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Missing, unreadable or made by another user: this PC is not paired.
        }

        return token is not null;
    }

    public void Save(StoredToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(token), Entropy, DataProtectionScope.CurrentUser));
    }

    public void Clear() => File.Delete(path);
}
