using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Platform;

namespace PatchVault.Core.Watching;

/// <summary>One character's snapshot, waiting to be sent.</summary>
public sealed class OutboxItem
{
    public required string Directory { get; init; }

    /// <summary>The WoW account the character belongs to.</summary>
    public required string Account { get; init; }

    public required string Character { get; init; }

    public required JsonObject Data { get; init; }

    public int Professions { get; init; }

    public required string Fingerprint { get; init; }

    public long QueuedAtUnix { get; init; }
}

/// <summary>
/// The queue of characters to send, kept in Root\outbox.json so nothing is lost to a restart. There
/// is one item per account folder and character: a newer snapshot replaces one still waiting.
/// Beside the queue it keeps the fingerprint of what was last sent for each, so an unchanged
/// character is not sent again.
/// </summary>
public sealed class Outbox
{
    private readonly object _gate = new();
    private readonly IFileSystem _fileSystem;
    private readonly IClock _clock;
    private readonly string _path;
    private readonly ILog _log;
    private readonly State _state;

    public Outbox(IFileSystem fileSystem, IClock clock, string? path = null, ILog? log = null)
    {
        _fileSystem = fileSystem;
        _clock = clock;
        _path = path ?? Path.Combine(AppPaths.Root, "outbox.json");
        _log = log ?? NullLog.Instance;
        _state = JsonFile.Read<State>(fileSystem, _path, _log) ?? new State();
    }

    /// <summary>What waits, oldest first.</summary>
    public IReadOnlyList<OutboxItem> Pending
    {
        get
        {
            lock (_gate)
            {
                return _state.Items.ToList();
            }
        }
    }

    /// <summary>
    /// Queues a snapshot unless it is what was last sent or what already waits. True when it was
    /// queued.
    /// </summary>
    public bool Offer(string directory, string account, string character, JsonObject data, int professions)
    {
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data.ToJsonString())));
        var key = Key(directory, character);

        lock (_gate)
        {
            var waiting = _state.Items.FindIndex(item => Key(item.Directory, item.Character) == key);
            var current = waiting >= 0 ? _state.Items[waiting].Fingerprint : _state.Sent.GetValueOrDefault(key);
            if (current == fingerprint)
            {
                return false;
            }

            var item = new OutboxItem
            {
                Directory = directory,
                Account = account,
                Character = character,
                Data = data,
                Professions = professions,
                Fingerprint = fingerprint,
                QueuedAtUnix = _clock.UtcNow.ToUnixTimeSeconds(),
            };
            if (waiting >= 0)
            {
                _state.Items[waiting] = item;
            }
            else
            {
                _state.Items.Add(item);
            }

            JsonFile.TryWrite(_fileSystem, _path, _state, _log);
            return true;
        }
    }

    /// <summary>
    /// Takes a snapshot the service has answered for out of the queue and remembers it as sent. A
    /// newer snapshot that replaced it meanwhile stays queued.
    /// </summary>
    public void Complete(OutboxItem item)
    {
        var key = Key(item.Directory, item.Character);
        lock (_gate)
        {
            _state.Items.RemoveAll(waiting => waiting.Fingerprint == item.Fingerprint && Key(waiting.Directory, waiting.Character) == key);
            _state.Sent[key] = item.Fingerprint;
            JsonFile.TryWrite(_fileSystem, _path, _state, _log);
        }
    }

    private static string Key(string directory, string character) =>
        directory.TrimEnd('\\', '/').ToUpperInvariant() + "|" + character;

    private sealed class State
    {
        public List<OutboxItem> Items { get; set; } = [];

        /// <summary>The fingerprint of what was last sent, by account folder and character.</summary>
        public Dictionary<string, string> Sent { get; set; } = [];
    }
}
