/*
 * Reads, sets and clears this app's per-user Run registry value. GetState and Enable first call
 * IsDisabledByUser to read the StartupApproved entry. If Task Manager has switched the app off,
 * GetState reports DisabledByUser and Enable declines to write. Disable deletes the Run value
 * without checking that entry. Each public method catches security, access and IO exceptions, logs
 * a warning, and returns Off or false instead of throwing.
 */
using Microsoft.Win32;
using PatchVault.Core.Diagnostics;
using PatchVault.Core.Platform;
using System.Runtime.Versioning;
using System.Security;

namespace PatchVault.App.Platform;

/// <summary>
/// <c>Run</c>-key Start-with-Windows. The entry holds the quoted executable
/// path; Task Manager's StartupApproved switch wins over it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AutoStart(string valueName, string executablePath, ILog? log = null)
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Where Task Manager's switch lives; writable by the user, so it is theirs to toggle.</summary>
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// Falls back to NullLog so every method can log without null checks.
    /// </summary>
    readonly ILog _log = log ?? NullLog.Instance;

    public AutoStartState GetState()
    {
        try
        {
            if (IsDisabledByUser()) return AutoStartState.DisabledByUser;

            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            // Any string value counts as On, since its text is never compared with executablePath.
            // A missing key or a non-string value reads as Off.
            return run?.GetValue(valueName) is string ? AutoStartState.On : AutoStartState.Off;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            _log.Warn("Could not read the startup setting.", e);
            return AutoStartState.Off;
        }
    }

    public bool Enable()
    {
        try
        {
            if (IsDisabledByUser())
            {
                // Writing the value anyway would not bring it back (StartupApproved wins).
                _log.Info("Startup is switched off in Task Manager; leaving it alone.");
                return false;
            }

            using var run = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            // The path is quoted so a path containing spaces stays a single command token.
            run.SetValue(valueName, $"\"{executablePath}\"", RegistryValueKind.String);
            _log.Info("Enabled start with Windows.");
            return true;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            _log.Warn("Could not enable start with Windows.", e);
            return false;
        }
    }

    public bool Disable()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing key or value is not an error, so Disable returns true even when nothing
            // was registered.
            run?.DeleteValue(valueName, throwOnMissingValue: false);
            _log.Info("Disabled start with Windows.");
            return true;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            _log.Warn("Could not disable start with Windows.", e);
            return false;
        }
    }

    bool IsDisabledByUser()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: false);
        // A missing key or a non-binary value reaches StartupApproval.IsDisabled as null.
        return StartupApproval.IsDisabled(key?.GetValue(valueName) as byte[]);
    }
}
