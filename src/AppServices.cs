using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PatchVault.App.Platform;
using PatchVault.App.Updates;
using PatchVault.Core;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Installs;
using PatchVault.Core.Net;
using PatchVault.Core.Platform;
using PatchVault.Core.Security;
using PatchVault.Core.Settings;
using PatchVault.Core.Watching;

namespace PatchVault.App;

/// <summary>
/// The wiring of the resident app: the settings file, the token store, the outbox, the
/// engine, and the platform adapters, assembled once and shared by the tray and the
/// window. Nothing here is interesting on its own; it is where the composition root
/// decided which concrete classes stand behind which interfaces.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// The Run-key value name. Changing it orphans the entry a previous build wrote,
    /// leaving PatchVault to start from a binary that no longer exists.
    /// </summary>
    private const string AutoStartValueName = "PatchVault";

    /// <summary>
    /// Dispose runs its body at most once.
    /// </summary>
    private bool _disposed;

    public AppServices(RollingLog log)
    {
        Log = log;

        var fileSystem = SystemFileSystem.Instance;

        SettingsStore = new SettingsStore(fileSystem, log: log);
        Settings = SettingsStore.Load();
        // A saved device name is kept; the machine name fills in only when none is stored.
        Settings.DeviceName ??= Environment.MachineName;

        Tokens = TokenStores.CreateDefault();
        Outbox = new Outbox(fileSystem, SystemClock.Instance, log: log);
        History = new SyncHistory(fileSystem, SystemClock.Instance, log: log);

        // A blank or whitespace BaseUrl is passed as null. A malformed non-blank value makes new
        // Uri throw out of this constructor.
        Client = new PatchVaultClient(
            string.IsNullOrWhiteSpace(Settings.BaseUrl) ? null : new Uri(Settings.BaseUrl),
            log: log);

        Engine = new SyncEngine(fileSystem, SystemClock.Instance, Outbox, Client, Tokens, SyncEngineOptions.Default, log: log);
        // Undone in Dispose, before the engine is disposed.
        Engine.CharacterSynced += History.Record;

        AutoStart = new AutoStart(AutoStartValueName, VelopackPaths.StableExecutablePath(), log: log);

        Installs = LocateInstalls();
    }

    public RollingLog Log { get; }

    public SettingsStore SettingsStore { get; }

    public AppSettings Settings { get; }

    public ITokenStore Tokens { get; }

    public Outbox Outbox { get; }

    public SyncHistory History { get; }

    public PatchVaultClient Client { get; }

    public SyncEngine Engine { get; }

    public AutoStart AutoStart { get; }

    /// <summary>
    /// What the last install search found. Refreshed whenever a folder is added, so
    /// the window's picker can add a second WTF folder without a restart.
    /// </summary>
    public WowSearchResult Installs { get; private set; }

    /// <summary>
    /// Reads the token store on every call, so an Unpair shows at once with no cached flag to
    /// reset.
    /// </summary>
    public bool IsPaired => Tokens.TryLoad(out _);

    public void Start()
    {
        // One SavedVariables directory per account found; no accounts means an empty sequence.
        Engine.Start(Installs.Accounts.Select(a => a.SavedVariablesDirectory));
    }

    /// <summary>
    /// Re-runs the install search and starts the engine on what it found. Called after a
    /// WoW folder is added and by Sync now; cheap enough to call often.
    /// </summary>
    public void Rescan()
    {
        Installs = LocateInstalls();
        Start();
    }

    /// <summary>
    /// Pumps once and waits for it, so "Sync now" actually reports failure rather than
    /// queueing quietly. A new account is picked up first, because syncing accounts the
    /// tray's stale snapshot happened to contain is not what the user asked for.
    /// </summary>
    public Task SyncNowAsync()
    {
        Rescan();
        return Engine.SyncNowAsync();
    }

    public WowSearchResult AddWowRoot(string path)
    {
        // Case-insensitive because Windows paths are: "C:\Games\WoW" and "c:\games\wow" count as
        // one root.
        if (!Settings.WowRoots.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            Settings.WowRoots.Add(path);
        }

        SettingsStore.Save(Settings);
        Rescan();
        return Installs;
    }

    /// <summary>
    /// Redeems a pairing code: on success the token is stored, the device name is
    /// remembered, and the engine is pumped immediately so there is no wait for the
    /// next scan.
    /// </summary>
    public async Task<PairOutcome> PairAsync(string code, string deviceName)
    {
        PairOutcome outcome;

        try
        {
            outcome = await Client.PairAsync(code, deviceName).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            Log.Error("Pairing failed.", ex);
            return new PairOutcome(PairStatus.TransportError, null, null, ex.Message);
        }

        // An Ok outcome without a token counts as a rejection, and nothing is stored.
        if (!outcome.Ok || outcome.Token is null)
        {
            Log.Warn($"Pairing rejected: {outcome.Error}");
            return outcome;
        }

        // Saved before the pump so the engine finds the token when it runs.
        Tokens.Save(new StoredToken
        {
            Token = outcome.Token,
            Account = outcome.Account,
            Device = deviceName,
            PairedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        });

        Settings.DeviceName = deviceName;
        SettingsStore.Save(Settings);

        Log.Info($"Paired as \"{deviceName}\" with {outcome.Account}.");

        // Runs after the token and settings are saved, so if the pump throws, the pairing still
        // stands.
        await Engine.PumpAsync().ConfigureAwait(false);

        return outcome;
    }

    public void Unpair()
    {
        // Only the token goes; the device name stays in settings for the next pairing.
        Tokens.Clear();
        Log.Info("Unpaired at the user's request.");
    }

    private WowSearchResult LocateInstalls()
    {
        var locator = new WowInstallLocator(
            SystemFileSystem.Instance,
            WindowsRegistry.Instance,
            SystemEnvironmentInfo.Instance);

        var result = locator.Locate(Settings.WowRoots);

        // How the roots were discovered is useful post-mortem and cheap to keep.
        foreach (var note in result.Notes)
        {
            Log.Info(note);
        }

        return result;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        Engine.CharacterSynced -= History.Record;
        Engine.Dispose();
        Client.Dispose();
    }
}
