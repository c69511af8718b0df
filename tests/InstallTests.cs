using PatchVault.Core.Installs;
using PatchVault.Core.Platform;

namespace PatchVault.Tests;

public sealed class InstallTests
{
    private const string Blizzard = @"LocalMachine\SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft";
    private const string Uninstall = @"LocalMachine\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public async Task AddWowRoot_keeps_the_root_once_and_lists_its_accounts()
    {
        var root = TestSupport.NewFolder();
        var retail = TestSupport.MakeAccount(root, "_retail_", "MAIN");
        var era = TestSupport.MakeAccount(root, "_classic_era_", "ALT");
        using var services = TestSupport.FreshServices();

        var empty = services.AddWowRoot(TestSupport.NewFolder());
        Assert.Empty(empty.Accounts);

        services.AddWowRoot(root);
        var result = services.AddWowRoot(root.ToUpperInvariant());

        Assert.Equal(
            [("MAIN (Retail)", retail), ("ALT (Classic Era)", era)],
            result.Accounts.Select(a => (a.Label, a.SavedVariablesDirectory)));
        Assert.Single(services.SettingsStore.Load().WowRoots, r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase));
        Assert.False(services.Installs.NeedsUserInput);
        await Task.CompletedTask;
    }

    [Fact]
    public async Task InstallPath_may_name_the_root_or_its_retail_folder_and_a_root_is_searched_once()
    {
        var root = TestSupport.NewFolder();
        TestSupport.MakeAccount(root, "_retail_", "MAIN");
        var registry = new FakeRegistry();
        var locator = new WowInstallLocator(SystemFileSystem.Instance, registry, new FakeEnvironment());

        registry.Keys[Blizzard] = new() { ["InstallPath"] = Path.Combine(root, "_retail_") + "\\" };
        var result = locator.Locate([root.ToUpperInvariant()]);
        Assert.Single(result.Accounts);
        Assert.Contains(result.Notes, note => note.Contains("chosen in settings", StringComparison.Ordinal));

        registry.Keys[Blizzard]["InstallPath"] = root;
        result = locator.Locate([]);
        Assert.Equal("MAIN (Retail)", Assert.Single(result.Accounts).Label);
        Assert.Contains(result.Notes, note => note.StartsWith($"World of Warcraft found at {root} (registry InstallPath)", StringComparison.Ordinal));
        await Task.CompletedTask;
    }

    [Fact]
    public async Task Uninstall_entries_and_Program_Files_are_searched_in_every_flavour()
    {
        var fromUninstall = TestSupport.NewFolder();
        TestSupport.MakeAccount(fromUninstall, "_classic_", "ONE");
        Directory.CreateDirectory(Path.Combine(fromUninstall, "_classic_", "WTF", "Account", "NOSAVES"));
        var programFiles = TestSupport.NewFolder();
        TestSupport.MakeAccount(Path.Combine(programFiles, "World of Warcraft"), "_retail_", "TWO");
        TestSupport.MakeAccount(Path.Combine(programFiles, "World of Warcraft"), "_classic_era_", "TWO");

        var registry = new FakeRegistry();
        registry.Keys[Uninstall + @"\Other"] = new() { ["DisplayName"] = "Other game", ["InstallLocation"] = programFiles };
        registry.Keys[Uninstall + @"\Wow"] = new() { ["DisplayName"] = "World of Warcraft", ["InstallLocation"] = fromUninstall };
        var locator = new WowInstallLocator(SystemFileSystem.Instance, registry, new FakeEnvironment(programFiles));

        var result = locator.Locate([]);

        Assert.Equal(["ONE (Classic)", "TWO (Retail)", "TWO (Classic Era)"], result.Accounts.Select(a => a.Label));
        await Task.CompletedTask;
    }

    [Fact]
    public async Task A_missing_root_is_noted_and_asks_for_the_user()
    {
        var missing = Path.Combine(TestSupport.NewFolder(), "gone");
        var locator = new WowInstallLocator(SystemFileSystem.Instance, new FakeRegistry(), new FakeEnvironment());

        var result = locator.Locate([missing]);

        Assert.True(result.NeedsUserInput);
        Assert.Contains($"{missing} (chosen in settings) does not exist.", result.Notes);
        await Task.CompletedTask;
    }
}
