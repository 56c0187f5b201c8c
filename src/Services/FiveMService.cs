using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FiveMLauncherAC.Services;

/// <summary>
/// The FiveM client and game processes, by the name rules the checks use: the client is "FiveM" or
/// "FiveM_*" (nothing with "Launcher" in its name, never this process); the game is
/// "FiveM*GTAProcess*".
/// </summary>
public static class FiveMService
{
    /// <summary>The client rule on a process id and name; UnknownExeMonitor applies it to its snapshot.</summary>
    internal static bool IsClient(int pid, string name) =>
        pid != Environment.ProcessId
        && !name.Contains("Launcher", StringComparison.OrdinalIgnoreCase)
        && (name.Equals("FiveM", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("FiveM_", StringComparison.OrdinalIgnoreCase));

    private static bool IsClient(Process p) => IsClient(p.Id, p.ProcessName);

    private static bool IsGame(Process p) =>
        p.ProcessName.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)
        && p.ProcessName.Contains("GTAProcess", StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs action on each process that matches; every process is disposed.</summary>
    private static int ForEachMatching(Func<Process, bool> match, Action<Process>? action = null)
    {
        int count = 0;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (!match(p)) continue;
                count++;
                action?.Invoke(p);
            }
            catch { }
            finally { p.Dispose(); }
        }
        return count;
    }

    public static bool IsFiveMRunning() => ForEachMatching(IsClient) > 0;

    public static bool IsFiveMGameProcessRunning() => ForEachMatching(IsGame) > 0;

    /// <summary>The client is up but has not started the game process yet.</summary>
    public static bool IsFiveMConnecting() => IsFiveMRunning() && !IsFiveMGameProcessRunning();

    /// <summary>Kills the client and game processes with their process trees.</summary>
    public static void KillFiveM() => ForEachMatching(p => IsClient(p) || IsGame(p), p => p.Kill(true));

    /// <summary>
    /// Same as KillFiveM, but waits up to two seconds for each process to be gone, so what comes
    /// next does not see a FiveM that hangs on its way out.
    /// </summary>
    public static void KillStuckFiveM() => ForEachMatching(p => IsClient(p) || IsGame(p), p => { p.Kill(true); p.WaitForExit(2000); });

    /// <summary>Opens fivem://connect/&lt;endpoint&gt; through the shell.</summary>
    public static void LaunchAndConnect(string endpoint)
    {
        Process.Start(new ProcessStartInfo($"fivem://connect/{endpoint}") { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// %LocalAppData%\FiveM and the folders of the running client processes, those that exist,
    /// without duplicates.
    /// </summary>
    public static List<string> GetKnownFiveMRoots()
    {
        var roots = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM")
        };
        ForEachMatching(IsClient, p =>
        {
            var dir = Path.GetDirectoryName(NativeMethods.GetProcessImagePath(p.Id));
            if (!string.IsNullOrEmpty(dir)) roots.Add(dir);
        });
        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
