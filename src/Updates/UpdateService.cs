using PatchVault.Core.Diagnostics;
using Velopack;
using Velopack.Exceptions;

namespace PatchVault.App.Updates;

/// <summary>
/// It downloads the new version in the background; it never restarts anything
/// while PatchVault is open, and it applies the download on the next close.
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string FeedUrl = "https://updates.example/download/win/";

    static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);

    readonly ILog _log;
    readonly UpdateManager _manager;
    readonly SemaphoreSlim _gate = new(1, 1);
    Timer? _timer;
    UpdateInfo? _downloaded;
    bool _disposed;

    public UpdateService(ILog log, string? feedUrl = null)
    {
        _log = log;
        _manager = new UpdateManager(feedUrl ?? FeedUrl);
    }

    /// <summary>
    /// There is no update to take, and no place to take it to, for a build that
    /// is not installed.
    /// </summary>
    public bool IsInstalled
    {
        get
        {
            // A NotInstalledException means the same as false.
            try { return _manager.IsInstalled; }
            catch (NotInstalledException) { return false; }
        }
    }

    public void Start()
    {
        if (!IsInstalled)
        {
            _log.Info("Not a Velopack install, so updates are switched off for this copy.");
            return;
        }
        // The first check comes 30 seconds after Start, then every 6 hours. The returned task is
        // discarded because CheckAsync catches its own failures.
        _timer = new Timer(_ => { _ = CheckAsync(); }, null, FirstCheckDelay, CheckInterval);
    }

    public async Task CheckAsync()
    {
        // WaitAsync(0) gives up at once when a check is already running, so an overlapping timer
        // tick or manual call is skipped, not queued. The early return happens before the try, so
        // Release runs only after the gate was taken.
        if (_disposed || !IsInstalled || !await _gate.WaitAsync(0).ConfigureAwait(false)) return;

        try
        {
            var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null) return;  // already current

            _log.Info($"Update {update.TargetFullRelease.Version} is available; downloading.");
            await _manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            // This is set only after the download finishes, so ApplyOnExit never hands over a
            // partial download.
            _downloaded = update;
            _log.Info($"Update {update.TargetFullRelease.Version} is ready and will be applied when PatchVault next closes.");
        }
        catch (NotInstalledException) { }               // nothing to do
        catch (Exception e) { _log.Warn("Checking for an update failed.", e); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// It waits for PatchVault to exit, then applies the downloaded update
    /// silently and without restarting it.
    /// No downloaded package means there is nothing owed.
    /// </summary>
    public void ApplyOnExit()
    {
        if (_downloaded is null) return;
        try
        {
            _log.Info($"Applying update {_downloaded.TargetFullRelease.Version} on the way out.");
            // The update is silent and never restarts, so a copy the user closed stays closed.
            _manager.WaitExitThenApplyUpdates(_downloaded, silent: true, restart: false, restartArgs: null);
        }
        catch (Exception e)
        {
            _log.Warn("The update could not be started; it will be retried next time.", e);
        }
    }

    public void StopChecking()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopChecking();
        _gate.Dispose();
    }
}
