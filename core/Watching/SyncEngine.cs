using System.Net.Http;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Net;
using PatchVault.Core.Platform;
using PatchVault.Core.Security;

namespace PatchVault.Core.Watching;

public sealed record SyncEngineOptions
{
    public static readonly SyncEngineOptions Default = new();

    /// <summary>The file the addon writes in each SavedVariables folder.</summary>
    public string FileName { get; init; } = "PatchVault.lua";

    /// <summary>WoW writes the file in bursts; one scan follows the last event of a burst.</summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How often what waits is tried again.</summary>
    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromMinutes(2);
}

/// <summary>A snapshot of the engine, made fresh on every read.</summary>
public sealed class SyncStatus
{
    public bool Paired { get; init; }

    public string? Account { get; init; }

    public int QueuedItems { get; init; }

    /// <summary>Distinct character names waiting, whatever the account folder.</summary>
    public int QueuedCharacters { get; init; }

    public DateTimeOffset? LastSyncUtc { get; init; }

    /// <summary>Why the last try to send failed; null once a send succeeds.</summary>
    public string? LastError { get; init; }
}

/// <summary>
/// Watches the addon's file in each SavedVariables folder, queues each character that changed in
/// the outbox, and sends what waits once this PC is paired.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _pumpGate = new(1, 1);
    private readonly IFileSystem _fileSystem;
    private readonly IClock _clock;
    private readonly Outbox _outbox;
    private readonly PatchVaultClient _client;
    private readonly ITokenStore _tokens;
    private readonly SyncEngineOptions _options;
    private readonly ILog _log;
    private readonly Timer _debounce;
    private List<string> _directories = [];
    private List<FileSystemWatcher> _watchers = [];
    private Timer? _retry;
    private DateTimeOffset? _lastSyncUtc;
    private string? _lastError;
    private bool _disposed;

    public SyncEngine(IFileSystem fileSystem, IClock clock, Outbox outbox, PatchVaultClient client, ITokenStore tokens, SyncEngineOptions options, ILog? log = null)
    {
        _fileSystem = fileSystem;
        _clock = clock;
        _outbox = outbox;
        _client = client;
        _tokens = tokens;
        _options = options;
        _log = log ?? NullLog.Instance;
        _debounce = new Timer(_ => OnQuiet());
    }

    public event Action<SyncStatus>? StatusChanged;

    public event Action<CharacterSync>? CharacterSynced;

    public SyncStatus Status
    {
        get
        {
            var paired = _tokens.TryLoad(out var token);
            var pending = _outbox.Pending;
            return new SyncStatus
            {
                Paired = paired,
                Account = token?.Account,
                QueuedItems = pending.Count,
                QueuedCharacters = pending.Select(item => item.Character).Distinct().Count(),
                LastSyncUtc = _lastSyncUtc,
                LastError = _lastError,
            };
        }
    }

    /// <summary>
    /// Watches these folders instead of any watched before, scans each file once, and starts the
    /// retry timer, whose first tick sends what already waits.
    /// </summary>
    public void Start(IEnumerable<string> directories)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _watchers.ForEach(watcher => watcher.Dispose());
            _directories = directories.ToList();
            _watchers = _directories.Where(_fileSystem.DirectoryExists).Select(Watch).ToList();
            _retry ??= new Timer(_ => _ = PumpAsync(), null, TimeSpan.Zero, _options.RetryInterval);
        }

        Scan();
    }

    /// <summary>Makes the watchers anew and rescans, as after the PC wakes.</summary>
    public void Rebuild() => Start(_directories);

    /// <summary>Sends what waits, when paired. A failure is kept in <see cref="SyncStatus.LastError"/>.</summary>
    public Task PumpAsync() => TryPumpAsync();

    /// <summary>Rescans, then sends; faults when the service cannot be reached.</summary>
    public async Task SyncNowAsync()
    {
        Scan();
        if (await TryPumpAsync().ConfigureAwait(false) is { } failure)
        {
            throw new HttpRequestException(_lastError, failure);
        }
    }

    private FileSystemWatcher Watch(string directory)
    {
        var watcher = new FileSystemWatcher(directory, _options.FileName);
        watcher.Changed += OnFileEvent;
        watcher.Created += OnFileEvent;
        watcher.Renamed += OnFileEvent;
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    /// <summary>Each event of a burst pushes the scan back, so it runs once the writing stops.</summary>
    private void OnFileEvent(object sender, FileSystemEventArgs e) =>
        _debounce.Change(_options.Debounce, Timeout.InfiniteTimeSpan);

    private void OnQuiet()
    {
        try
        {
            Scan();
            _ = PumpAsync();
        }
        catch (Exception e)
        {
            // A timer thread has no caller to take an exception.
            _log.Error("Scanning after a change failed.", e);
        }
    }

    /// <summary>Reads each folder's file and queues every character that changed.</summary>
    private void Scan()
    {
        lock (_gate)
        {
            foreach (var directory in _directories)
            {
                var path = Path.Combine(directory, _options.FileName);
                if (!_fileSystem.FileExists(path))
                {
                    continue;
                }

                IReadOnlyList<(string Character, System.Text.Json.Nodes.JsonObject Data, int Professions)> characters;
                try
                {
                    characters = SavedVariablesReader.ReadCharacters(_fileSystem.ReadAllText(path));
                }
                catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
                {
                    // WoW may still be writing it; the next change or scan reads it again.
                    _log.Warn($"Skipped {path}: it could not be read.", e);
                    continue;
                }

                // The account is the folder above SavedVariables.
                var account = Path.GetFileName(Path.GetDirectoryName(directory.TrimEnd('\\', '/'))) ?? string.Empty;
                foreach (var (character, data, professions) in characters)
                {
                    if (_outbox.Offer(directory, account, character, data, professions))
                    {
                        _log.Info($"{character} changed; queued.");
                        CharacterSynced?.Invoke(new CharacterSync(character, CharacterSyncOutcome.Waiting, professions, null));
                    }
                }
            }
        }

        StatusChanged?.Invoke(Status);
    }

    /// <summary>Sends what waits, one at a time. Returns the network fault that stopped it, if any.</summary>
    private async Task<Exception?> TryPumpAsync()
    {
        if (!_tokens.TryLoad(out var token) || token is null)
        {
            return null;
        }

        await _pumpGate.WaitAsync().ConfigureAwait(false);
        Exception? failure = null;
        try
        {
            foreach (var item in _outbox.Pending)
            {
                var outcome = await _client.UploadCharacterAsync(token.Token, item.Character, item.Account, item.Data).ConfigureAwait(false);
                if (outcome.Status == UploadStatus.Unauthorized)
                {
                    _lastError = outcome.Error;
                    break;
                }

                _outbox.Complete(item);
                var sent = outcome.Status == UploadStatus.Sent;
                if (sent)
                {
                    _lastSyncUtc = _clock.UtcNow;
                    _lastError = null;
                    _log.Info($"Sent {item.Character}.");
                }

                CharacterSynced?.Invoke(new CharacterSync(
                    item.Character, sent ? CharacterSyncOutcome.Sent : CharacterSyncOutcome.Failed, item.Professions, outcome.Error));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            failure = e;
            _lastError = $"{_client.BaseAddress.Host} cannot be reached: {e.Message}";
            _log.Warn("Sending failed; the queue is kept for the next try.", e);
        }
        finally
        {
            _pumpGate.Release();
        }

        StatusChanged?.Invoke(Status);
        return failure;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _watchers.ForEach(watcher => watcher.Dispose());
            _retry?.Dispose();
            _debounce.Dispose();
        }
    }
}
