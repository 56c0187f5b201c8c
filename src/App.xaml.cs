using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace FiveMLauncherAC;

public partial class App : Application
{
    private static Mutex? _singleInstanceMutex;
    private static bool _ownsMutex;

    public const string ActivateEventName = @"Local\BunnyCommunityLauncher_ActivateEvent";

    protected override void OnStartup(StartupEventArgs e)
    {
        if (!IsRunningAsAdmin())
        {
            try
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = string.Join(" ", e.Args),
                        UseShellExecute = true,
                        Verb = "runas" // Shows UAC prompt
                    };
                    // If the UAC prompt is declined, Process.Start throws and the catch below
                    // warns and exits. When the process path is unknown, startup continues without
                    // elevation.
                    Process.Start(startInfo);
                    Shutdown();
                    return;
                }
            }
            catch
            {
                MessageBox.Show(
                    "Bunny Launcher cần chạy với quyền Administrator để quét bộ nhớ và bảo vệ FiveM.",
                    "Bunny Community Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown();
                return;
            }
        }

        // Single instance guard — a second launch signals the running instance and exits.
        _singleInstanceMutex = new Mutex(
            initiallyOwned: true,
            name: @"Local\BunnyCommunityLauncher_SingleInstance",
            createdNew: out _ownsMutex);
        // Only the process that created the mutex owns it. The event is only opened here, so if no
        // process has created it, the catch shows a message instead.
        if (!_ownsMutex)
        {
            try
            {
                using var ev = EventWaitHandle.OpenExisting(ActivateEventName);
                ev.Set();
            }
            catch
            {
                MessageBox.Show(
                    "Bunny Launcher đang chạy ở khay hệ thống (góc dưới bên phải màn hình).",
                    "Bunny Community Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        // Only the elevated first instance reaches this point.
        base.OnStartup(e);
    }

    /// <summary>
    /// Releases the single-instance mutex right before spawning the replacement
    /// process during a self-update, so the new exe can acquire it.
    /// </summary>
    public static void ReleaseSingleInstanceForRestart()
    {
        if (_ownsMutex && _singleInstanceMutex is not null)
        {
            // ReleaseMutex throws unless it is called on the thread that acquired the mutex, so
            // failure is ignored. Clearing _ownsMutex stops OnExit from releasing it a second
            // time.
            try { _singleInstanceMutex.ReleaseMutex(); } catch { }
            _ownsMutex = false;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsMutex && _singleInstanceMutex is not null)
        {
            try { _singleInstanceMutex.ReleaseMutex(); } catch { }
        }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    private static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure counts as not elevated, which leads to a relaunch attempt.
            return false;
        }
    }
}
