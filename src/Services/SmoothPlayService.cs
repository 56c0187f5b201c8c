/*
 * Applies temporary system tweaks while the game runs and undoes them when it stops. Tick is
 * called repeatedly with the current game state and the feature switches. When the game is not
 * running it restores everything. Otherwise it requests a finer timer once, lowers the priority of
 * selected busy processes, and, at most once a minute under memory pressure, trims large working
 * sets. The timer flag, the map of lowered process ids, and the last trim time persist across
 * calls, and RestoreAll and Dispose use them to revert changes.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FiveMLauncherAC.Services;

public sealed class SmoothPlayService : IDisposable
{
    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint DesiredResolution, bool SetResolution, out uint CurrentResolution);

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint uPeriod);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint uPeriod);

    /// <summary>
    /// Compared case-insensitively against ProcessName. Matching processes are never lowered or
    /// trimmed, and both loops also skip any name starting with the game's prefix.
    /// </summary>
    private static readonly HashSet<string> ProtectedProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Registry", "smss", "csrss", "wininit", "services", "lsass", "svchost", "dwm", "explorer",
        "FiveM", "FiveM_GTAProcess", "GTA5", "BunnyLauncher", "audiodg", "Discord", "obs64", "obs32", "steam", "steamwebhelper"
    };

    /// <summary>
    /// Maps process id to the priority class seen before lowering, so it can be put back. A pid
    /// already present is not touched again.
    /// </summary>
    private readonly Dictionary<int, ProcessPriorityClass> _loweredProcesses = new();
    private bool _timerApplied;
    /// <summary>
    /// MinValue makes the first 60-second check pass at once.
    /// </summary>
    private DateTime _lastRamCleanUtc = DateTime.MinValue;

    /// <summary>
    /// Build 22000 is the first Windows 11 build.
    /// </summary>
    public static bool IsWindows11OrNewer => Environment.OSVersion.Version.Build >= 22000;

    /// <summary>Панель плавной игры — только этот запуск, без отдельного фонового сервиса.</summary>
    public void Tick(bool isGameRunning, bool enableTimer, bool enableLowerBusy, bool enableRamCleaner)
    {
        // A false game state reverts every tweak. Repeat calls find nothing left to restore.
        if (!isGameRunning)
        {
            RestoreAll();
            return;
        }

        // The flag keeps the timer request from being stacked on every tick. Turning the switch
        // off later releases it.
        if (enableTimer && !_timerApplied)
        {
            try
            {
                NtSetTimerResolution(5000, true, out _);
                timeBeginPeriod(1);
                // Set only after both calls return, so an exception leaves it false and the next
                // tick retries.
                _timerApplied = true;
            }
            catch { }
        }
        else if (!enableTimer && _timerApplied)
        {
            RestoreTimer();
        }

        // With the switch off, previously lowered processes get their priority back.
        if (enableLowerBusy)
            ApplyLowerBusyPrograms();
        else if (_loweredProcesses.Count > 0)
            RestoreProcessPriorities();

        if (enableRamCleaner)
        {
            var now = DateTime.UtcNow;
            // The time is stamped only when a trim actually starts. Under low memory load this
            // check therefore passes on every tick, but a trim at 12:00:00 blocks the next one
            // until 12:01:00.
            if ((now - _lastRamCleanUtc).TotalSeconds >= 60)
                TryTrimLowPriorityMemoryIfPressured();
        }
    }

    private void ApplyLowerBusyPrograms()
    {
        foreach (var proc in Process.GetProcesses())
        {
            try
            {
                if (proc.Id == Environment.ProcessId)
                    continue;

                var name = proc.ProcessName;

                if (ProtectedProcessNames.Contains(name) || name.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (_loweredProcesses.ContainsKey(proc.Id))
                    continue;

                // Only Normal or AboveNormal processes are lowered. Reading PriorityClass can
                // throw for processes that cannot be opened, and the catch skips those.
                if (proc.PriorityClass is not (ProcessPriorityClass.Normal or ProcessPriorityClass.AboveNormal))
                    continue;

                // Targets four browser names matched exactly, plus any name containing "updater"
                // or "setup".
                if (name.Equals("chrome", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("msedge", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("firefox", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("opera", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("updater", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("setup", StringComparison.OrdinalIgnoreCase))
                {
                    // Stored before the change so RestoreProcessPriorities can revert it.
                    _loweredProcesses[proc.Id] = proc.PriorityClass;
                    proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
            }
            catch { }
            finally
            {
                // Every Process returned by GetProcesses is disposed, including skipped or failed
                // ones.
                proc.Dispose();
            }
        }
    }

    private void TryTrimLowPriorityMemoryIfPressured()
    {
        try
        {
            // dwLength must hold the struct size before the call.
            var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            // dwMemoryLoad is the percent of physical memory in use. If the call fails or the load
            // is below 85, nothing is trimmed and the timestamp stays unchanged.
            if (!GlobalMemoryStatusEx(ref mem) || mem.dwMemoryLoad < 85)
                return;

            // Stamped before the loop, so the 60-second wait applies even if trimming fails
            // partway.
            _lastRamCleanUtc = DateTime.UtcNow;

            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    if (proc.Id == Environment.ProcessId)
                        continue;

                    var name = proc.ProcessName;

                    if (ProtectedProcessNames.Contains(name) || name.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Only flush working set for larger background processes
                    if (proc.WorkingSet64 > 150L * 1024 * 1024)
                        EmptyWorkingSet(proc.Handle);
                }
                catch { }
                finally
                {
                    proc.Dispose();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The sequential layout follows the native field order: two 32-bit fields, then seven 64-bit
    /// ones.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);

    /// <summary>
    /// Undoes both timer calls with the same values used to set them. The flag is cleared even if
    /// those calls throw.
    /// </summary>
    private void RestoreTimer()
    {
        if (!_timerApplied) return;
        try { NtSetTimerResolution(5000, false, out _); timeEndPeriod(1); } catch { }
        _timerApplied = false;
    }

    private void RestoreProcessPriorities()
    {
        foreach (var (pid, priority) in _loweredProcesses)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                // Exited processes are skipped. Any failure to open or change a process is caught.
                if (!proc.HasExited)
                    proc.PriorityClass = priority;
            }
            catch { }
        }
        // Cleared after the loop, so entries that failed to restore are dropped rather than
        // retried.
        _loweredProcesses.Clear();
    }

    /// <summary>
    /// Calling this again does nothing further, because both helpers find no recorded state.
    /// </summary>
    public void RestoreAll()
    {
        RestoreTimer();
        RestoreProcessPriorities();
    }

    /// <summary>
    /// Disposal reverts the same tweaks as stopping the game.
    /// </summary>
    public void Dispose() => RestoreAll();
}
