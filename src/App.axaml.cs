using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Win32;
using PatchVault.App.Platform;
using PatchVault.App.Updates;
using PatchVault.App.Views;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Watching;

namespace PatchVault.App;

/// <summary>
/// The application shell: builds shared services, runs the engine and updater in the
/// background, and owns the tray icon. Closing the window hides to the tray; nothing
/// closes the engine except Quit. Windows-only because the tray, the registry, the
/// window manager, and the WoW install probing are all platform facts.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class App : Application
{
    /// <summary>
    /// NotifyIcon tooltips are capped at 127 characters on modern Windows (63 before
    /// Windows 2000). The lower cap is used, so it is named rather than left as a literal.
    /// </summary>
    private const int TooltipLimit = 63;

    /// <summary>
    /// Holds the log handed in from Main, so it outlives this object and is disposed there, not
    /// here.
    /// </summary>
    private readonly RollingLog _log;

    private AppServices? _services;
    private UpdateService? _updates;
    private TrayIcon? _tray;
    private NativeMenuItem? _autoStartItem;
    private MainWindow? _window;
    /// <summary>
    /// Records which icon bitmap is drawn, so a status change redraws the icon only when the paired
    /// state actually flips.
    /// </summary>
    private bool _trayShowsPaired;
    /// <summary>
    /// Makes CleanUp idempotent: a second Exit notification must not unsubscribe, hide or dispose
    /// anything twice.
    /// </summary>
    private bool _cleanedUp;

    public App(RollingLog log)
    {
        _log = log;
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the window must not end the app: it keeps uploading with no
            // window open.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => CleanUp();
            Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Applies a staged update. Called only after the message loop has stopped, because
    /// the executable being replaced is the one currently running.
    /// </summary>
    public void ApplyPendingUpdate()
    {
        // Nulling the field after disposal turns a second call into a no-op.
        _updates?.ApplyOnExit();
        _updates?.Dispose();
        _updates = null;
    }

    private void Start()
    {
        _services = new AppServices(_log);
        _updates = new UpdateService(_log);

        BuildTray();

        // Subscriptions come before the engine starts, so no status change raised during Start is
        // missed.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionEnding += OnSessionEnding;
        _services.Engine.StatusChanged += OnStatusChanged;

        _services.Start();
        // The tooltip reads only "PatchVault" until a status arrives, so the current status is
        // applied once by hand.
        ApplyStatusToTray(_services.Engine.Status);
        _updates.Start();

        // The window opens at launch only when the user has something to do: pair the device or
        // point at a WoW folder.
        if (!_services.IsPaired || _services.Installs.NeedsUserInput)
        {
            ShowWindow();
        }
    }

    private void BuildTray()
    {
        // Snapshot compared against later statuses in ApplyStatusToTray.
        _trayShowsPaired = _services!.IsPaired;

        var menu = new NativeMenu();
        menu.Items.Add(MenuItem("Open PatchVault", (_, _) => ShowWindow()));
        menu.Items.Add(MenuItem("Sync now", (_, _) => SyncNow()));
        menu.Items.Add(new NativeMenuItemSeparator());
        _autoStartItem = new NativeMenuItem("Start with Windows") { ToggleType = NativeMenuItemToggleType.CheckBox };
        _autoStartItem.Click += (_, _) => ToggleAutoStart();
        menu.Items.Add(_autoStartItem);
        menu.Items.Add(MenuItem("Open log folder", (_, _) => OpenLogFolder()));
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(MenuItem("Quit PatchVault", (_, _) => Quit()));

        _tray = new TrayIcon
        {
            Icon = TrayIconImage.Create(paired: _trayShowsPaired),
            ToolTipText = "PatchVault",
            Menu = menu,
            IsVisible = true,
        };

        // A left click opens the window; the menu is for everything else.
        _tray.Clicked += (_, _) => ShowWindow();

        RefreshAutoStartItem();
    }

    private static NativeMenuItem MenuItem(string header, EventHandler click)
    {
        var item = new NativeMenuItem(header);
        item.Click += click;
        return item;
    }

    private void ShowWindow()
    {
        if (_services is null)
        {
            return;
        }

        // Created once and reused; closing hides rather than destroys it, so its state survives
        // between openings.
        _window ??= new MainWindow(_services);
        _window.Show();

        // Show alone leaves a minimized window minimized, so it is restored before activating.
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
        _window.Refresh();
    }

    private void SyncNow()
    {
        if (_services is null)
        {
            return;
        }

        // Not awaited. The continuation runs on the thread pool and only logs, so it must never
        // touch a control; reading Exception also keeps the fault from being reported as
        // unobserved.
        _services.SyncNowAsync().ContinueWith(
            task =>
            {
                if (task.Exception is { } failure)
                {
                    _log.Error("Sync now failed.", failure);
                }
            },
            TaskScheduler.Default);
    }

    private void ToggleAutoStart()
    {
        if (_services is null)
        {
            return;
        }

        switch (_services.AutoStart.GetState())
        {
            case AutoStartState.On:
                _services.AutoStart.Disable();
                break;
            case AutoStartState.DisabledByUser:
                // The user switched it off in Task Manager; turning it on from here
                // cannot override that, so show the window rather than appear broken.
                ShowWindow();
                break;
            default:
                _services.AutoStart.Enable();
                break;
        }

        // The setting records what Windows reports after the change, not what was clicked, so in
        // the DisabledByUser case it stays false.
        _services.Settings.StartWithWindows = _services.AutoStart.GetState() == AutoStartState.On;
        _services.SettingsStore.Save(_services.Settings);
        RefreshAutoStartItem();
        _window?.Refresh();
    }

    private void RefreshAutoStartItem()
    {
        if (_services is null || _autoStartItem is null)
        {
            return;
        }

        // The checkmark answers Windows' question, so it is honest even when our own
        // switch and theirs disagree. The header says why they do.
        var state = _services.AutoStart.GetState();
        _autoStartItem.IsChecked = state == AutoStartState.On;
        _autoStartItem.Header = state == AutoStartState.DisabledByUser
            ? "Start with Windows (switched off in Task Manager)"
            : "Start with Windows";
    }

    private void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(_log.Directory);
            // UseShellExecute is what lets a folder path open in Explorer; without it the path
            // would be launched as an executable. Disposing only releases our handle.
            var startInfo = new ProcessStartInfo(_log.Directory) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException)
        {
            _log.Warn("Could not open the log folder.", ex);
            // The window is the fallback so the menu click never does nothing.
            ShowWindow();
        }
    }

    /// <summary>
    /// Quit shuts the application down; <see cref="CleanUp"/> runs from the lifetime's
    /// Exit event, so the engine stops on the way out.
    /// </summary>
    private void Quit()
    {
        _log.Info("Quitting.");

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    private void OnStatusChanged(SyncStatus status)
    {
        // StatusChanged may be raised off the UI thread, and tray properties are set only on it.
        Dispatcher.UIThread.Post(() => ApplyStatusToTray(status));
    }

    private void ApplyStatusToTray(SyncStatus? status)
    {
        if (_tray is null)
        {
            return;
        }

        // Arms are tried top to bottom, so the order is the priority: not paired beats a queue, a
        // queue beats the last sync time. Paired, 3 characters queued and last synced at 14:05
        // shows "PatchVault - 3 waiting to send".
        var tooltip = status switch
        {
            null => "PatchVault - watching",
            { Paired: false } => "PatchVault - not paired",
            { QueuedItems: > 0 } => $"PatchVault - {status.QueuedCharacters} waiting to send",
            { LastSyncUtc: { } last } => $"PatchVault - last sync {last.ToLocalTime():HH:mm}",
            _ => "PatchVault - watching",
        };

        // Truncated to 63 characters rather than risking the shell cutting it or refusing it.
        _tray.ToolTipText = tooltip.Length > TooltipLimit ? tooltip[..TooltipLimit] : tooltip;

        // A null status leaves the icon as it is; only a known paired flag redraws it.
        if (status is not null && status.Paired != _trayShowsPaired)
        {
            _trayShowsPaired = status.Paired;
            _tray.Icon = TrayIconImage.Create(paired: status.Paired);
        }

        // The Task Manager switch can change outside the app, so each status update also re-reads
        // it.
        RefreshAutoStartItem();
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Watchers stop with the OS on most sleep paths, and on some they silently die
        // while reporting success. Rebuild and rescan on every resume.
        if (e.Mode != PowerModes.Resume || _services is null)
        {
            return;
        }

        _log.Info("Resumed from sleep; rebuilding watchers and rescanning.");

        try
        {
            // Failures are logged rather than thrown: this handler runs on a SystemEvents thread,
            // where an escaping exception would go unhandled.
            _services.Engine.Rebuild();
        }
        catch (Exception ex)
        {
            _log.Error("Rebuilding after resume failed.", ex);
        }
    }

    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        // A reason to shut down beats a reason to be blocked from doing so.
        _log.Info("The session is ending; shutting down.");
        Quit();
    }

    private void CleanUp()
    {
        if (_cleanedUp)
        {
            return;
        }

        _cleanedUp = true;

        // SystemEvents is static and keeps its subscribers referenced, so the handlers are removed
        // before the services they use are disposed.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionEnding -= OnSessionEnding;

        if (_services is not null)
        {
            // Unsubscribed before disposal so a late status cannot post work against a tray being
            // torn down.
            _services.Engine.StatusChanged -= OnStatusChanged;
        }

        // A tray icon left visible would linger as a ghost until the user hovered over it.
        if (_tray is not null)
        {
            _tray.IsVisible = false;
            _tray.Dispose();
            _tray = null;
        }

        _services?.Dispose();

        // Only stops checking: ApplyPendingUpdate still uses _updates after the message loop ends,
        // and disposes it there.
        _updates?.StopChecking();
    }
}
