/*
 * Shows the sync status, the per-character send history, the watched account folders and the
 * start-with-Windows setting, all read from the shared AppServices. Refresh rebuilds every section
 * from current state. It runs at construction, on load, after each user action, and whenever the
 * engine raises StatusChanged, which is posted to the UI thread. The button handlers call into
 * AppServices, then report the result in a one-line notice and refresh. A close by the user only
 * hides the window, and the status subscription lives only between load and unload.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Installs;
using PatchVault.Core.Watching;

namespace PatchVault.App.Views;

/// <summary>
/// The app window. It shows what was sent, where the watch is looking,
/// and how to change any of it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class MainWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// True only while RefreshAutoStart assigns IsChecked, so OnAutoStartToggled ignores the change
    /// that assignment raises.
    /// </summary>
    private bool _suppressAutoStartEvent;

    public MainWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // The icon variant is picked from the paired state as it is at construction time.
        Icon = TrayIconImage.Create(services.IsPaired);
        VersionText.Text = AppVersion.Display;

        SyncButton.Click += OnSyncNow;
        PairButton.Click += OnPairOrUnpair;
        OpenLogsButton.Click += OnOpenLogs;
        ChooseFolderButton.Click += OnChooseFolder;
        AutoStartCheck.IsCheckedChanged += OnAutoStartToggled;

        // Filling the controls here means the window already has content before it is first
        // loaded.
        Refresh();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Live updates while open. Removed again when the window closes, so
        // opening and closing it never leaks a subscription.
        _services.Engine.StatusChanged -= OnStatusChanged;
        _services.Engine.StatusChanged += OnStatusChanged;
        // No status events arrive while the window is unloaded, so it repaints once on load to
        // catch up on anything missed.
        Refresh();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // The red X hides the window: PatchVault keeps watching.
        // Only a programmatic close really closes it.
        if (!e.IsProgrammatic)
        {
            e.Cancel = true;
            Hide();
        }
        // The base handler runs in both cases, after Cancel has been set for a user close.
        base.OnClosing(e);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        _services.Engine.StatusChanged -= OnStatusChanged;
        base.OnUnloaded(e);
    }

    /// <summary>
    /// Repaints everything from current state.
    /// </summary>
    public void Refresh()
    {
        // Status is read once, so the header and the pair button label come from the same
        // snapshot.
        var status = _services.Engine.Status;
        var installs = _services.Installs;

        RefreshHeader(status, installs);
        RefreshCharacters();
        RefreshFolders(installs);
        RefreshAutoStart();

        PairButton.Content = status.Paired ? "Unpair" : "Pair…";
    }

    private void RefreshHeader(SyncStatus status, WowSearchResult installs)
    {
        string text;
        string mood;   // "good", "attention" or "warn"
        string detail;

        // The checks run in priority order: with no account folders the header says so whatever
        // the pairing state, and an unpaired PC shows "Not paired yet" even if LastError is set.
        if (installs.Accounts.Count == 0)
        {
            text = "WoW folder not found";
            mood = "warn";
            detail = "Choose the folder that contains _retail_ and PatchVault will start watching it.";
        }
        else if (!status.Paired)
        {
            text = "Not paired yet";
            mood = "attention";
            detail = status.QueuedItems > 0
                ? $"{status.QueuedCharacters} character(s) are already queued and will be sent as soon as you pair."
                : "Open your account page on the PatchVault website, choose Pair a device, and use the code it shows.";
        }
        else if (!string.IsNullOrEmpty(status.LastError))
        {
            text = "Cannot reach the server";
            mood = "warn";
            detail = status.LastError;
        }
        else
        {
            text = "Watching for changes";
            mood = "good";
            // With no LastSyncUtc, for example right after pairing, the text says nothing has been
            // sent but still reports how many folders are watched.
            detail = status.LastSyncUtc is { } when
                ? $"Last sent {Format.Moment(when)} to {status.Account ?? "your account"}. Watching {installs.Accounts.Count} account folder(s)."
                : $"Nothing sent yet. Watching {installs.Accounts.Count} account folder(s) for {status.Account ?? "your account"}.";
        }

        StatusText.Text = text;
        SetMood(StatusText, mood);
        SetMood(StatusDot, mood);
        StatusDetailText.Text = detail;
        StatusDetailText.IsVisible = detail.Length > 0;
    }

    private void RefreshCharacters()
    {
        var rows = new List<CharacterRow>();
        foreach (var character in _services.History.Characters())
        {
            // Each history entry becomes one row. LastSentUnix 0 shows "never sent", and any
            // outcome other than Sent or Failed counts as Waiting. Failed rows show the stored
            // error detail, and other rows show the recipe note.
            rows.Add(new CharacterRow
            {
                Name = character.Character,
                When = character.LastSentUnix > 0
                    ? Format.Moment(DateTimeOffset.FromUnixTimeSeconds(character.LastSentUnix))
                    : "never sent",
                State = character.Outcome switch
                {
                    CharacterSyncOutcome.Sent => "Sent",
                    CharacterSyncOutcome.Failed => "Failed",
                    _ => "Waiting",
                },
                Detail = character.Outcome == CharacterSyncOutcome.Failed
                    ? character.Detail ?? string.Empty
                    : RecipeNote(character.Professions),
                IsSent = character.Outcome == CharacterSyncOutcome.Sent,
                IsWaiting = character.Outcome == CharacterSyncOutcome.Waiting,
                IsFailed = character.Outcome == CharacterSyncOutcome.Failed,
            });
        }

        // A new list is assigned on every refresh, so the rows are replaced wholesale rather than
        // edited in place.
        CharacterList.ItemsSource = rows;
        CharactersCard.IsVisible = rows.Count > 0;
        CharactersEmptyCard.IsVisible = rows.Count == 0;
    }

    /// <summary>
    /// For example, 0 gives an empty note, 1 gives the singular wording, and 3 gives "+ recipes for
    /// 3 professions".
    /// </summary>
    private static string RecipeNote(int professions) => professions switch
    {
        0 => string.Empty,
        1 => "+ recipes for 1 profession",
        _ => $"+ recipes for {professions} professions",
    };

    private void RefreshFolders(WowSearchResult installs)
    {
        var rows = new List<FolderRow>();
        foreach (var folder in installs.Accounts)
        {
            // One row per account folder, titled by its label and showing its SavedVariables
            // directory.
            rows.Add(new FolderRow { Title = folder.Label, Path = folder.SavedVariablesDirectory });
        }

        FolderList.ItemsSource = rows;
        FoldersCard.IsVisible = rows.Count > 0;
        FoldersEmptyCard.IsVisible = rows.Count == 0;
    }

    private void RefreshAutoStart()
    {
        var state = _services.AutoStart.GetState();

        // Setting IsChecked fires IsCheckedChanged, which would write the
        // setting straight back. The flag turns that event into a no-op.
        _suppressAutoStartEvent = true;
        // Only the On state shows as checked, so DisabledByUser appears unchecked.
        AutoStartCheck.IsChecked = state == Platform.AutoStartState.On;
        _suppressAutoStartEvent = false;

        AutoStartCheck.Content = state == Platform.AutoStartState.DisabledByUser
            ? "Start with Windows (switched off in Task Manager)"
            : "Start with Windows";

        // It cannot be turned back on from here, so disable it rather than
        // offer a switch that does nothing.
        AutoStartCheck.IsEnabled = state != Platform.AutoStartState.DisabledByUser;
    }

    /// <summary>
    /// Post queues Refresh on the UI thread, so this handler works whichever thread raises the
    /// event.
    /// </summary>
    private void OnStatusChanged(SyncStatus status) =>
        Dispatcher.UIThread.Post(Refresh);

    private void OnSyncNow(object? sender, RoutedEventArgs e)
    {
        Notice("Looking for changes…");
        // The task is not awaited. Its continuation runs on the default scheduler, logs any
        // failure, and then posts Refresh back to the UI thread whether the sync succeeded or not.
        _ = _services.SyncNowAsync().ContinueWith(task =>
        {
            if (task.Exception is { } failure)
            {
                _services.Log.Error("Sync now failed.", failure);
            }
            Dispatcher.UIThread.Post(Refresh);
        }, TaskScheduler.Default);
    }

    private void OnPairOrUnpair(object? sender, RoutedEventArgs e)
    {
        if (_services.IsPaired)
        {
            // Unpair completes synchronously, so the refresh below already shows the "Pair…"
            // label.
            _services.Unpair();
            Notice("This PC is no longer paired. Nothing already sent has been removed from your account.");
            Refresh();
            return;
        }

        // The task is discarded, but ShowPairingAsync catches its own exceptions.
        _ = ShowPairingAsync();
    }

    private async Task ShowPairingAsync()
    {
        try
        {
            // The dialog is prefilled with the saved device name, or the machine name when none is
            // saved. A null result means it closed without a pairing request.
            var request = await new PairingWindow(_services.Settings.DeviceName ?? Environment.MachineName)
                .ShowDialog<PairingRequest?>(this);
            if (request is null)
            {
                return;
            }

            Notice("Pairing…");
            var outcome = await _services.PairAsync(request.Code, request.DeviceName);
            // When pairing is not Ok, the server's error is shown if there is one, and otherwise a
            // generic invalid-code message.
            Notice(outcome.Ok
                ? "Paired. This PC now syncs to " + (outcome.Account ?? "your account") + "."
                : "Pairing failed. " + (outcome.Error ?? "That code is not valid."));
            Refresh();
        }
        catch (Exception ex)
        {
            _services.Log.Error("Pairing failed.", ex);
            Notice("Pairing failed. The log has the details.");
        }
    }

    private void OnOpenLogs(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The directory is created first so the shell has a folder to open even before any log
            // has been written.
            Directory.CreateDirectory(_services.Log.Directory);
            var psi = new System.Diagnostics.ProcessStartInfo(_services.Log.Directory) { UseShellExecute = true };
            // With UseShellExecute, a directory path opens in the shell's folder view. The
            // returned Process, if any, is disposed at once because it is not needed.
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            // Only these three exception types are caught. In that case the path is shown so the
            // user can open the folder by hand.
            _services.Log.Warn("Could not open the log folder.", ex);
            Notice("The log folder is at " + _services.Log.Directory);
        }
    }

    /// <summary>
    /// This is async void because it is an event handler, and the try/catch keeps any exception
    /// from escaping it.
    /// </summary>
    private async void OnChooseFolder(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select your World of Warcraft folder (the one containing _retail_)",
                AllowMultiple = false,
            });
            if (folders.Count == 0)
            {
                return;
            }

            // TryGetLocalPath yields nothing for picks that are not local folders, and those are
            // dropped without a notice.
            var chosen = folders[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(chosen))
            {
                return;
            }

            // AddWowRoot returns the new search result, and its account count decides which notice
            // is shown.
            var installs = _services.AddWowRoot(chosen);
            Notice(installs.Accounts.Count == 0
                ? "No WTF\\Account folder was found under that path. Pick the folder that contains _retail_."
                : $"Found {installs.Accounts.Count} account folder(s).");
            Refresh();
        }
        catch (Exception ex)
        {
            _services.Log.Warn("Choosing a folder failed.", ex);
            Notice("That folder could not be opened.");
        }
    }

    private void OnAutoStartToggled(object? sender, RoutedEventArgs e)
    {
        if (_suppressAutoStartEvent)
        {
            return;
        }

        // IsChecked is a nullable bool, so only true enables auto-start, while false or null
        // disables it.
        if (AutoStartCheck.IsChecked == true)
        {
            _services.AutoStart.Enable();
        }
        else
        {
            _services.AutoStart.Disable();
        }

        // The state is read back instead of trusting the checkbox, so the saved setting records
        // what actually took effect. If Enable does not reach On, false is saved and the box is
        // unchecked again.
        var state = _services.AutoStart.GetState();
        _services.Settings.StartWithWindows = state == Platform.AutoStartState.On;
        _services.SettingsStore.Save(_services.Settings);
        RefreshAutoStart();
    }

    private void Notice(string message)
    {
        // The notice stays visible until another message replaces it.
        NoticeText.Text = message;
        NoticeText.IsVisible = true;
    }

    private static void SetMood(StyledElement element, string mood)
    {
        // At most one mood class ends up set, and an unrecognised mood clears all three.
        element.Classes.Set("good", mood == "good");
        element.Classes.Set("attention", mood == "attention");
        element.Classes.Set("warn", mood == "warn");
    }
}
