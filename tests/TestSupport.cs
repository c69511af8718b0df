using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using PatchVault.App;
using PatchVault.Core;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Platform;

// One data folder serves every test that goes through AppServices, so they take turns.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace PatchVault.Tests;

/// <summary>
/// What the tests share: a data folder of their own, the stub server the test command starts, and
/// made WoW folders.
/// </summary>
internal static class TestSupport
{
    public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "PatchVault.Tests");

    /// <summary>Where the test command's stub server listens.</summary>
    public static Uri Server { get; } = new(Environment.GetEnvironmentVariable("PATCHVAULT_TEST_SERVER") ?? "http://127.0.0.1:5081/");

    /// <summary>Points AppPaths.Root into the scratch folder before anything reads it.</summary>
    [ModuleInitializer]
    internal static void UseScratchDataFolder()
    {
        if (Directory.Exists(Scratch))
        {
            Directory.Delete(Scratch, recursive: true);
        }

        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Scratch, "LocalAppData"));
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Scratch, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>An address on this machine where nothing listens.</summary>
    public static Uri DeadServer()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>AppServices on an empty data folder whose settings point at <paramref name="server"/>.</summary>
    public static AppServices FreshServices(Uri? server = null)
    {
        if (Directory.Exists(AppPaths.Root))
        {
            Directory.Delete(AppPaths.Root, recursive: true);
        }

        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(Path.Combine(AppPaths.Root, "settings.json"), new JsonObject { ["BaseUrl"] = (server ?? Server).ToString() }.ToJsonString());
        return new AppServices(new RollingLog(NewFolder()));
    }

    /// <summary>A one-time code from the stub server, as the account page gives it.</summary>
    public static async Task<string> IssueCodeAsync(string account)
    {
        using var http = new HttpClient { BaseAddress = Server };
        using var response = await http.PostAsJsonAsync("stub/codes", new { account });
        response.EnsureSuccessStatusCode();
        return (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["code"]!;
    }

    /// <summary>What the stub server holds for an account, by character.</summary>
    public static async Task<Dictionary<string, JsonNode>> UploadedAsync(string account)
    {
        using var http = new HttpClient { BaseAddress = Server };
        var list = await http.GetFromJsonAsync<JsonArray>("stub/characters?account=" + Uri.EscapeDataString(account));
        return list!.ToDictionary(entry => (string)entry!["character"]!, entry => entry!["data"]!);
    }

    /// <summary>Makes <c>root\flavour\WTF\Account\NAME\SavedVariables</c> and returns it.</summary>
    public static string MakeAccount(string root, string flavour, string name)
    {
        var path = Path.Combine(root, flavour, "WTF", "Account", name, "SavedVariables");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes the addon's file with these characters' tables, as Lua.</summary>
    public static void WriteAddonFile(string savedVariables, params string[] characters) =>
        File.WriteAllText(Path.Combine(savedVariables, "PatchVault.lua"),
            "PatchVaultDB = {\n[\"characters\"] = {\n" + string.Join("\n", characters) + "\n},\n}\n");

    public static string Character(string name, string realm, int level, params string[] professions) =>
        $"[\"{name}-{realm}\"] = {{ [\"name\"] = \"{name}\", [\"realm\"] = \"{realm}\", [\"level\"] = {level}, [\"professions\"] = {{ "
        + string.Concat(professions.Select(p => $"[\"{p}\"] = {{ [\"recipes\"] = {{ 2329, 2330, }}, }}, ")) + "}, },";
}

/// <summary>Keeps every line, so a test can see what was logged.</summary>
internal sealed class RecordingLog : ILog
{
    public List<string> Lines { get; } = [];

    public void Info(string message) => Lines.Add("INFO " + message);

    public void Warn(string message, Exception? exception = null) => Lines.Add("WARN " + message);

    public void Error(string message, Exception? exception = null) => Lines.Add("ERROR " + message);
}

/// <summary>A registry held in a dictionary: "HIVE\key" to its values.</summary>
internal sealed class FakeRegistry : IRegistry
{
    public Dictionary<string, Dictionary<string, string>> Keys { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string? GetStringValue(RegistryHive hive, string keyPath, string valueName) =>
        Keys.GetValueOrDefault($"{hive}\\{keyPath}")?.GetValueOrDefault(valueName);

    public IReadOnlyList<string> GetSubKeyNames(RegistryHive hive, string keyPath) =>
        Keys.Keys
            .Where(key => key.StartsWith($"{hive}\\{keyPath}\\", StringComparison.OrdinalIgnoreCase))
            .Select(key => key[($"{hive}\\{keyPath}\\".Length)..])
            .ToList();
}

internal sealed class FakeEnvironment(params string[] programFiles) : IEnvironmentInfo
{
    public IReadOnlyList<string> ProgramFilesDirectories => programFiles;
}
