using PatchVault.Core.Diagnostics;
using PatchVault.Core.Platform;

namespace PatchVault.Core.Watching;

public enum CharacterSyncOutcome
{
    Sent,
    Failed,
    Waiting,
}

/// <summary>What happened to one character: queued, sent, or refused with the service's reason.</summary>
public sealed record CharacterSync(string Character, CharacterSyncOutcome Outcome, int Professions, string? Detail);

public sealed class CharacterHistoryEntry
{
    public required string Character { get; init; }

    /// <summary>When it was last sent, in Unix seconds; 0 means never.</summary>
    public long LastSentUnix { get; set; }

    public CharacterSyncOutcome Outcome { get; set; }

    public string? Detail { get; set; }

    public int Professions { get; set; }

    public long UpdatedUnix { get; set; }
}

/// <summary>
/// The latest outcome for each character, kept in Root\history.json for the window's list.
/// </summary>
public sealed class SyncHistory
{
    private readonly object _gate = new();
    private readonly IFileSystem _fileSystem;
    private readonly IClock _clock;
    private readonly string _path;
    private readonly ILog _log;
    private readonly Dictionary<string, CharacterHistoryEntry> _entries;

    public SyncHistory(IFileSystem fileSystem, IClock clock, string? path = null, ILog? log = null)
    {
        _fileSystem = fileSystem;
        _clock = clock;
        _path = path ?? Path.Combine(AppPaths.Root, "history.json");
        _log = log ?? NullLog.Instance;
        _entries = (JsonFile.Read<List<CharacterHistoryEntry>>(fileSystem, _path, _log) ?? []).ToDictionary(entry => entry.Character);
    }

    /// <summary>
    /// Keeps the outcome as the character's latest. A try that does not send it keeps the time it
    /// was last sent.
    /// </summary>
    public void Record(CharacterSync sync)
    {
        var now = _clock.UtcNow.ToUnixTimeSeconds();
        lock (_gate)
        {
            if (!_entries.TryGetValue(sync.Character, out var entry))
            {
                _entries[sync.Character] = entry = new CharacterHistoryEntry { Character = sync.Character };
            }

            entry.Outcome = sync.Outcome;
            entry.Detail = sync.Detail;
            entry.Professions = sync.Professions;
            entry.UpdatedUnix = now;
            if (sync.Outcome == CharacterSyncOutcome.Sent)
            {
                entry.LastSentUnix = now;
            }

            JsonFile.TryWrite(_fileSystem, _path, _entries.Values, _log);
        }
    }

    /// <summary>Every character seen, the most recently changed first.</summary>
    public IReadOnlyList<CharacterHistoryEntry> Characters()
    {
        lock (_gate)
        {
            return _entries.Values.OrderByDescending(entry => entry.UpdatedUnix).ToList();
        }
    }
}
