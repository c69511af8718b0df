/*
 * Tests the sync path end to end against the stub server. Each test writes a Lua saved-variables
 * file into a made account folder, lets the engine read and queue its characters, and sends them
 * once a token is stored. Two tests use AppServices as the app wires it. The rest use Rig, which
 * builds the outbox, client, token store and engine by hand on one folder, so Restart can rebuild
 * them from the files on disk. Results are checked through the stub server's stored data, the
 * CharacterSynced events collected in Synced, and the engine's Status.
 */
using System.Net.Http;
using PatchVault.App;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Net;
using PatchVault.Core.Platform;
using PatchVault.Core.Security;
using PatchVault.Core.Watching;

namespace PatchVault.Tests;

public sealed class SyncTests
{
    [Fact]
    public async Task SyncNow_sends_every_character_in_the_addon_file()
    {
        const string account = "syncnow@example.com";
        // Pairing happens before the WoW root is added, so the account is known before any file is
        // seen.
        var (services, savedVariables) = await PairedServicesAsync(account);
        // The discard using disposes the services when the test ends.
        using var _ = services;
        // Thrall gets two professions, each with recipes 2329 and 2330 from TestSupport.Character;
        // Jaina gets none.
        TestSupport.WriteAddonFile(savedVariables,
            TestSupport.Character("Thrall", "Draenor", 80, "Alchemy", "Herbalism"),
            TestSupport.Character("Jaina", "Draenor", 70));

        await services.SyncNowAsync();

        var uploaded = await TestSupport.UploadedAsync(account);
        Assert.Equal(80, (int)uploaded["Thrall-Draenor"]["level"]!);
        // Reads back the recipes list as the stub server stored it under Alchemy.
        Assert.Equal([2329, 2330], uploaded["Thrall-Draenor"]["professions"]!["Alchemy"]!["recipes"]!.AsArray().Select(n => (int)n!));
        Assert.Equal("Jaina", (string)uploaded["Jaina-Draenor"]["name"]!);
        var history = services.History.Characters().ToDictionary(c => c.Character);
        Assert.All(history.Values, c => Assert.Equal(CharacterSyncOutcome.Sent, c.Outcome));
        // Professions counts per character: two for Thrall, zero for Jaina.
        Assert.Equal((2, 0), (history["Thrall-Draenor"].Professions, history["Jaina-Draenor"].Professions));
        var status = services.Engine.Status;
        Assert.Equal((0, null, account), (status.QueuedItems, status.LastError, status.Account));
        Assert.NotNull(status.LastSyncUtc);
    }

    [Fact]
    public async Task A_written_file_is_sent_without_a_click()
    {
        const string account = "watch@example.com";
        var (services, savedVariables) = await PairedServicesAsync(account);
        using var _ = services;

        // No SyncNow call follows, so only the engine's watch on the folder can make this file go
        // out.
        TestSupport.WriteAddonFile(savedVariables, TestSupport.Character("Sylvanas", "Draenor", 80));

        // Polls at most 100 times at 100 ms, about ten seconds, and stops early once any character
        // shows Sent; if the wait runs out, the assertion below fails.
        for (var waited = 0; waited < 100 && !services.History.Characters().Any(c => c.Outcome == CharacterSyncOutcome.Sent); waited++)
        {
            await Task.Delay(100);
        }

        Assert.Contains("Sylvanas-Draenor", (await TestSupport.UploadedAsync(account)).Keys);
    }

    [Fact]
    public async Task Only_a_changed_character_is_sent_again_even_after_a_restart()
    {
        using var rig = await Rig.PairedAsync("resend@example.com");
        TestSupport.WriteAddonFile(rig.SavedVariables, TestSupport.Character("Thrall", "Draenor", 80), TestSupport.Character("Jaina", "Draenor", 70));
        await rig.Engine.SyncNowAsync();
        Assert.Equal(2, rig.Sent().Count);

        // Clearing Synced makes the next Sent() show only what this round sends.
        rig.Synced.Clear();
        // Only Jaina's level changes, from 70 to 71, so only she should be sent again.
        TestSupport.WriteAddonFile(rig.SavedVariables, TestSupport.Character("Thrall", "Draenor", 80), TestSupport.Character("Jaina", "Draenor", 71));
        await rig.Engine.SyncNowAsync();
        Assert.Equal(["Jaina-Draenor"], rig.Sent());

        // The new engine and outbox know only what the files hold, so the empty Synced after the
        // next sync shows that sent state survives a restart.
        rig.Restart();
        await rig.Engine.SyncNowAsync();
        Assert.Empty(rig.Synced);
    }

    [Fact]
    public async Task Unpaired_changes_wait_across_a_restart_and_go_once_paired()
    {
        // No token is saved, so the engine starts unpaired.
        using var rig = new Rig(TestSupport.Server);
        // Goes up two levels from MAIN's SavedVariables to the Account folder and makes a second
        // account, OTHER, beside it.
        var other = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(rig.SavedVariables))!, "OTHER", "SavedVariables");
        Directory.CreateDirectory(other);
        TestSupport.WriteAddonFile(rig.SavedVariables, TestSupport.Character("Thrall", "Draenor", 80), TestSupport.Character("Jaina", "Draenor", 70));
        TestSupport.WriteAddonFile(other, TestSupport.Character("Thrall", "Draenor", 80));
        // Restarts watching on both folders; the constructor's Restart watched MAIN only.
        rig.Engine.Start([rig.SavedVariables, other]);

        await rig.Engine.SyncNowAsync();
        // Three queued items but two distinct characters, since Thrall is written in both
        // accounts.
        Assert.Equal((false, 3, 2), (rig.Engine.Status.Paired, rig.Engine.Status.QueuedItems, rig.Engine.Status.QueuedCharacters));
        Assert.All(rig.Synced, sync => Assert.Equal(CharacterSyncOutcome.Waiting, sync.Outcome));

        // The new outbox reads the same outbox.json, so all three items are expected still queued.
        rig.Restart();
        Assert.Equal(3, rig.Engine.Status.QueuedItems);
        await rig.PairAsync("queued@example.com");
        // After pairing, PumpAsync sends what was queued without reading the files again.
        await rig.Engine.PumpAsync();

        Assert.Equal(0, rig.Engine.Status.QueuedItems);
        // Thrall's two items end as one server entry, because the stub keys data by character.
        Assert.Equal(["Jaina-Draenor", "Thrall-Draenor"], (await TestSupport.UploadedAsync("queued@example.com")).Keys.Order());
    }

    [Fact]
    public async Task A_refused_character_fails_with_the_reason_and_leaves_the_queue()
    {
        using var rig = await Rig.PairedAsync("refused@example.com");
        // The entry has a level but no name field.
        TestSupport.WriteAddonFile(rig.SavedVariables, "[\"Nameless-Draenor\"] = { [\"level\"] = 1, },");

        await rig.Engine.SyncNowAsync();

        // Picks the one outcome that is not Waiting, so a Waiting event raised first does not
        // count.
        var failed = rig.Synced.Single(sync => sync.Outcome != CharacterSyncOutcome.Waiting);
        Assert.Equal((CharacterSyncOutcome.Failed, "The character has no name."), (failed.Outcome, failed.Detail));
        // A refusal is per character: the item leaves the queue and LastError stays null.
        Assert.Equal((0, null), (rig.Engine.Status.QueuedItems, rig.Engine.Status.LastError));
    }

    [Fact]
    public async Task An_unreachable_service_faults_SyncNow_and_keeps_the_queue()
    {
        // DeadServer returns a loopback port that was free a moment ago, with nothing listening on
        // it.
        using var rig = new Rig(TestSupport.DeadServer());
        // Any stored token lets the engine try to send.
        rig.Tokens.Save(new StoredToken { Token = "any" });
        TestSupport.WriteAddonFile(rig.SavedVariables, TestSupport.Character("Thrall", "Draenor", 80));

        // A network failure surfaces as an exception from SyncNowAsync, while Status keeps a
        // message and the item stays queued.
        await Assert.ThrowsAsync<HttpRequestException>(rig.Engine.SyncNowAsync);

        Assert.Contains("cannot be reached", rig.Engine.Status.LastError);
        Assert.Equal(1, rig.Engine.Status.QueuedItems);
    }

    [Fact]
    public async Task A_refused_token_keeps_the_queue_until_a_later_success_clears_the_error()
    {
        using var rig = new Rig(TestSupport.Server);
        // The stub server does not know this token, so the sync records an error instead of
        // throwing.
        rig.Tokens.Save(new StoredToken { Token = "unknown" });
        TestSupport.WriteAddonFile(rig.SavedVariables, TestSupport.Character("Thrall", "Draenor", 80));

        await rig.Engine.SyncNowAsync();
        Assert.NotNull(rig.Engine.Status.LastError);
        Assert.Equal(1, rig.Engine.Status.QueuedItems);

        // Pairing replaces the bad token, and the next successful sync must clear LastError.
        await rig.PairAsync("cleared@example.com");
        await rig.Engine.SyncNowAsync();
        Assert.Equal((null, 0), (rig.Engine.Status.LastError, rig.Engine.Status.QueuedItems));
    }

    [Fact]
    public async Task A_file_that_does_not_parse_is_logged_and_skipped()
    {
        using var rig = await Rig.PairedAsync("broken@example.com");
        // The file is cut off inside a string, so it cannot parse.
        File.WriteAllText(Path.Combine(rig.SavedVariables, "PatchVault.lua"), "PatchVaultDB = { [\"characters\"] = { [\"Thrall-Draenor\"] = { [\"name\"] = \"Thr");

        await rig.Engine.SyncNowAsync();

        Assert.Empty(rig.Synced);
        Assert.Contains(rig.Log.Lines, line => line.StartsWith("WARN Skipped", StringComparison.Ordinal));
    }

    /// <summary>AppServices paired with the stub server, watching one made account folder.</summary>
    private static async Task<(AppServices Services, string SavedVariables)> PairedServicesAsync(string account)
    {
        var root = TestSupport.NewFolder();
        var savedVariables = TestSupport.MakeAccount(root, "_retail_", "MAIN");
        var services = TestSupport.FreshServices();
        // FreshServices has already wiped the shared data folder, so the pairing starts with no
        // earlier state.
        Assert.True((await services.PairAsync(await TestSupport.IssueCodeAsync(account), "Desk PC")).Ok);
        services.AddWowRoot(root);
        return (services, savedVariables);
    }

    /// <summary>An engine on its own folder, outbox and token file, the way AppServices joins them.</summary>
    private sealed class Rig : IDisposable
    {
        private readonly Uri _server;
        private readonly string _folder = TestSupport.NewFolder();

        public Rig(Uri server)
        {
            _server = server;
            SavedVariables = TestSupport.MakeAccount(_folder, "_retail_", "MAIN");
            // The token file is created once and kept across Restart, unlike the engine and the
            // client.
            Tokens = new ProtectedFileTokenStore(Path.Combine(_folder, "token.bin"));
            Restart();
        }

        public string SavedVariables { get; }

        public ProtectedFileTokenStore Tokens { get; }

        public RecordingLog Log { get; } = new();

        public List<CharacterSync> Synced { get; } = [];

        /// <summary>
        /// Stays null! only until the constructor's Restart sets it.
        /// </summary>
        public SyncEngine Engine { get; private set; } = null!;

        private PatchVaultClient? Client { get; set; }

        public static async Task<Rig> PairedAsync(string account)
        {
            var rig = new Rig(TestSupport.Server);
            await rig.PairAsync(account);
            return rig;
        }

        public async Task PairAsync(string account)
        {
            // Uses the current Client, which is replaced on every Restart.
            var outcome = await Client!.PairAsync(await TestSupport.IssueCodeAsync(account), "Test PC");
            // The saved token is what the engine reads on its next sync.
            Tokens.Save(new StoredToken { Token = outcome.Token!, Account = outcome.Account });
        }

        /// <summary>What a restart of the app makes anew from the files.</summary>
        public void Restart()
        {
            // Stops the old engine and client before new ones use the same folder; on the first
            // call both are null, hence the ?. in Dispose.
            Dispose();
            Synced.Clear();
            Client = new PatchVaultClient(_server, Log);
            var outbox = new Outbox(SystemFileSystem.Instance, SystemClock.Instance, Path.Combine(_folder, "outbox.json"), Log);
            Engine = new SyncEngine(SystemFileSystem.Instance, SystemClock.Instance, outbox, Client, Tokens, SyncEngineOptions.Default, Log);
            // Subscribes before Start, so no event from the first scan is missed.
            Engine.CharacterSynced += Synced.Add;
            Engine.Start([SavedVariables]);
        }

        /// <summary>
        /// Returns names sorted, so tests can compare against ordered lists.
        /// </summary>
        public List<string> Sent() =>
            Synced.Where(sync => sync.Outcome == CharacterSyncOutcome.Sent).Select(sync => sync.Character).Order().ToList();

        public void Dispose()
        {
            Engine?.Dispose();
            Client?.Dispose();
        }
    }
}
