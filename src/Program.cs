using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using PatchVault.Core;
using PatchVault.Core.Diagnostics;

namespace PatchVault.App;

/// <summary>
/// The resident app's entry point. Resident means it keeps uploading while WoW is open
/// and no window is on screen, so the tray icon is the product and the main window is a
/// receipt.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Program
{
    /// <summary>
    /// Fixed in every build of this binary so that an update and a second launch compare
    /// the same name. Changing this strands an installed copy behind a mutex the new one
    /// cannot find.
    /// </summary>
    private const string SingleInstanceMutexName = "Local\\PatchVault.SingleInstance";

    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's lifecycle contract: this runs before anything else, because
        // installer and updater hook invocations are handled here and the process exits.
        Velopack.VelopackApp.Build().Run();

        // Local\ scopes the name to the logon session, so another user session can run its own
        // copy. The out flag says whether this process created and owns it.
        using var mutex = new System.Threading.Mutex(initiallyOwned: true, SingleInstanceMutexName, out var first);

        // The using still disposes the handle; it was never owned, so it is not released.
        if (!first)
        {
            // Already running; this copy leaves quietly.
            return 0;
        }

        // First, so that anything that throws while reading settings or locating
        // installs still leaves a trace on disk.
        Directory.CreateDirectory(AppPaths.Root);

        using var log = new RollingLog();

        try
        {
            log.Info($"PatchVault starting. Data folder: {AppPaths.Root}");

            // Tray applications are otherwise silent on failure.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Error("Unhandled exception.", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                log.Error("Unobserved task exception.", e.Exception);
                // Marking it observed keeps an unobserved fault from escalating after it is
                // logged.
                e.SetObserved();
            };

            App? app = null;

            // Capture the instance rather than reading Current afterwards: exit is
            // not guaranteed to leave Current set.
            AppBuilder.Configure(() => app = new App(log))
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);

            log.Info("Stopped.");

            // Only after the message loop has stopped: the executable being replaced
            // is the one that is running.
            app?.ApplyPendingUpdate();

            return 0;
        }
        catch (Exception ex)
        {
            log.Error("PatchVault could not start.", ex);
            // Nonzero so whatever launched the process can tell a failed start from a normal exit.
            return 1;
        }
        finally
        {
            // Released by the thread that took ownership in the constructor; reached only when
            // this copy is the first.
            mutex.ReleaseMutex();
        }
    }
}
