using System.Diagnostics;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC.Tests;

public class FiveMServiceTests
{
    [Fact]
    public void KillFiveM_EndsTheRunningClientThatIsFiveMRunningSees()
    {
        // A copy of a small system binary named "FiveM" stands in for the client.
        var dir = Directory.CreateTempSubdirectory("fivem-test-");
        Process? stand = null;
        try
        {
            var exe = Path.Combine(dir.FullName, "FiveM");
            // The copy of /bin/sleep sleeps 60 s, far longer than both 5 s waits, and needs a Unix
            // host.
            File.Copy("/bin/sleep", exe);
            stand = Process.Start(exe, "60");

            // Waiting until detection sees the process keeps KillFiveM from racing the start.
            Assert.True(SpinWait.SpinUntil(FiveMService.IsFiveMRunning, 5000));
            FiveMService.KillFiveM();
            Assert.True(stand.WaitForExit(5000));
        }
        finally
        {
            try { if (stand is { HasExited: false }) stand.Kill(); } catch { }
            stand?.Dispose();
            dir.Delete(true);
        }
    }
}
