/*
 * Updates the server-link badge from heartbeat health and captures screenshots when suspicious
 * executables are reported. The capture path is throttled to once every 12 seconds unless
 * bypassed. It gathers the findings' process IDs, raises their windows to the top and can kill
 * FiveM first. It then captures those windows and the full screen, and releases the raised windows
 * afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FiveMLauncherAC.Engine;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC;

public partial class MainWindow
{
    private void UpdateFiveMLinkBadge(bool fivemRunning, bool gameRunning, bool inGame, bool heartbeatHealthy)
    {
        _inGameServer = inGame;
        // An unhealthy heartbeat clears both the in-game and verified flags whatever inGame said,
        // and shows amber reconnecting text, before the two-argument overload and the join-button
        // update run.
        if (!heartbeatHealthy)
        {
            _verifiedWithServer = false;
            _inGameServer = false;
            ServerSyncBadgeText.Text = IsVi ? "Server: Đang kết nối lại..." : "Server: Reconnecting...";
            ServerSyncBadgeText.Foreground = BrushFromHex("#FBBF24");
        }
        UpdateFiveMLinkBadge(fivemRunning, gameRunning);
        UpdateJoinButtonState();
    }

    private async Task<(string? ScreenBase64, string? ProcessWindowsBase64)> CaptureSuspiciousScreenshotsAsync(IReadOnlyList<UnknownExeFinding>? findings, bool killFiveMFirst, bool bypassCooldown)
    {
        // For example, a call 5 seconds after the last capture returns (null, null) and leaves the
        // timestamp alone.
        if (!bypassCooldown && (DateTime.UtcNow - _lastScreenshotUtc).TotalSeconds < 12)
            return (null, null);

        // The timestamp is set before any capture work, so a capture that yields nothing still
        // starts a new 12-second window.
        _lastScreenshotUtc = DateTime.UtcNow;

        // Each finding contributes all its PIDs, or only its main Pid when AllPids is empty; zero,
        // negative and duplicate IDs are dropped, and null findings give an empty list that skips
        // the window reveal and the process capture.
        List<int> pids = findings?
            .SelectMany(f => f.AllPids.Count > 0 ? f.AllPids : new List<int> { f.Pid })
            .Where(p => p > 0)
            .Distinct()
            .ToList() ?? new List<int>();

        List<nint> revealedWindows = pids.Count > 0
            ? NativeMethods.RevealProcessWindowsToScreen(pids)
            : new List<nint>();

        if (killFiveMFirst)
            FiveMService.KillStuckFiveM();

        // The 260 ms pause runs only when windows were raised or FiveM was killed; otherwise
        // capture starts at once.
        if (revealedWindows.Count > 0 || killFiveMFirst)
            await Task.Delay(260);

        string? processShot = pids.Count > 0 ? ScreenshotService.CaptureProcessWindowsBase64(pids, 1600, 78L) : null;
        string? screenShot = ScreenshotService.CaptureCompressedBase64(1280, 68L);

        // Raised windows are released only after both captures have run.
        if (revealedWindows.Count > 0)
            NativeMethods.ReleaseTopMostWindows(revealedWindows);

        // The full-screen image comes first in the tuple; the process image is null when there
        // were no PIDs.
        return (screenShot, processShot);
    }
}
