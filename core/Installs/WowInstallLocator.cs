using System.Runtime.Versioning;
using Microsoft.Win32;
using PatchVault.Core.Platform;

namespace PatchVault.Core.Installs;

/// <summary>One account's SavedVariables folder in one flavour of the game.</summary>
public sealed record WowAccount(string Label, string SavedVariablesDirectory);

/// <summary>What an install search found, and how.</summary>
public sealed class WowSearchResult
{
    public required IReadOnlyList<WowAccount> Accounts { get; init; }

    /// <summary>Where each root came from, and what it gave or why it gave nothing.</summary>
    public required IReadOnlyList<string> Notes { get; init; }

    /// <summary>No account folder anywhere: the user has to point at the game.</summary>
    public bool NeedsUserInput => Accounts.Count == 0;
}

/// <summary>
/// Finds the SavedVariables folders of every World of Warcraft account on this PC. A root is the
/// folder that holds the flavour folders, such as C:\Program Files (x86)\World of Warcraft.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WowInstallLocator(IFileSystem fileSystem, IRegistry registry, IEnvironmentInfo environment)
{
    private const string BlizzardKey = @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>The flavour folders under a root, with the name a label gives each.</summary>
    private static readonly (string Folder, string Name)[] Flavours =
    [
        ("_retail_", "Retail"),
        ("_classic_", "Classic"),
        ("_classic_era_", "Classic Era"),
    ];

    /// <summary>
    /// Searches the roots the user chose first, then those the registry names, then Program Files.
    /// A root reached twice, whatever its case, is searched once.
    /// </summary>
    public WowSearchResult Locate(IEnumerable<string> chosenRoots)
    {
        var accounts = new List<WowAccount>();
        var notes = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (root, source) in Candidates(chosenRoots))
        {
            if (!seen.Add(root.TrimEnd('\\', '/')))
            {
                continue;
            }

            if (!fileSystem.DirectoryExists(root))
            {
                notes.Add($"{root} ({source}) does not exist.");
                continue;
            }

            var found = AccountsUnder(root);
            notes.Add(found.Count == 0
                ? $"{root} ({source}) has no WTF\\Account folder with SavedVariables."
                : $"World of Warcraft found at {root} ({source}): {found.Count} account folder(s).");
            accounts.AddRange(found);
        }

        if (accounts.Count == 0)
        {
            notes.Add("No World of Warcraft account folder was found.");
        }

        return new WowSearchResult { Accounts = accounts, Notes = notes };
    }

    private IEnumerable<(string Root, string Source)> Candidates(IEnumerable<string> chosenRoots)
    {
        foreach (var root in chosenRoots)
        {
            yield return (root, "chosen in settings");
        }

        // The launcher may record the root or its _retail_ folder; either way the root is meant.
        if (registry.GetStringValue(RegistryHive.LocalMachine, BlizzardKey, "InstallPath") is { Length: > 0 } installPath)
        {
            var trimmed = installPath.TrimEnd('\\', '/');
            var isFlavour = Flavours.Any(f => string.Equals(Path.GetFileName(trimmed), f.Folder, StringComparison.OrdinalIgnoreCase));
            yield return (isFlavour ? Path.GetDirectoryName(trimmed)! : trimmed, "registry InstallPath");
        }

        foreach (var name in registry.GetSubKeyNames(RegistryHive.LocalMachine, UninstallKey))
        {
            var key = UninstallKey + "\\" + name;
            if (registry.GetStringValue(RegistryHive.LocalMachine, key, "DisplayName")?.StartsWith("World of Warcraft", StringComparison.OrdinalIgnoreCase) == true
                && registry.GetStringValue(RegistryHive.LocalMachine, key, "InstallLocation") is { Length: > 0 } location)
            {
                yield return (location.TrimEnd('\\', '/'), "uninstall entry " + name);
            }
        }

        foreach (var programFiles in environment.ProgramFilesDirectories)
        {
            yield return (Path.Combine(programFiles, "World of Warcraft"), "Program Files");
        }
    }

    /// <summary>Each <c>&lt;flavour&gt;\WTF\Account\&lt;NAME&gt;\SavedVariables</c> folder under a root.</summary>
    private List<WowAccount> AccountsUnder(string root)
    {
        var found = new List<WowAccount>();
        foreach (var (folder, name) in Flavours)
        {
            var accountsFolder = Path.Combine(root, folder, "WTF", "Account");
            if (!fileSystem.DirectoryExists(accountsFolder))
            {
                continue;
            }

            foreach (var account in fileSystem.GetDirectories(accountsFolder).Order(StringComparer.OrdinalIgnoreCase))
            {
                var savedVariables = Path.Combine(account, "SavedVariables");
                if (fileSystem.DirectoryExists(savedVariables))
                {
                    found.Add(new WowAccount($"{Path.GetFileName(account)} ({name})", savedVariables));
                }
            }
        }

        return found;
    }
}
