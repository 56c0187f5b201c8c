/*
 * Runs two long-lived polling loops beside the window, and both stop only when their token is
 * cancelled. RunBackgroundLoopAsync reads FiveM process state, applies smooth-play tuning,
 * refreshes the link badge and join button, then either sends a heartbeat or re-syncs the last
 * report with the server. RunRuntimeMonitorAsync waits for FiveM to start, runs one full scan per
 * session through RunFullScanAsync on the dispatcher, then runs fast process checks each second
 * and deep checks at most every 30 seconds while the game runs. The loops share _lastReport,
 * _runtimeFlagged, _serverRejected and _isScanning.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC;

public partial class MainWindow : Window
{
    /// <summary>
    /// Matches an absolute Windows file path: a drive letter, colon and backslash, any number of
    /// folder segments, then a file name ending in a 1–8 character alphanumeric extension;
    /// parentheses, slashes and wildcard characters cannot appear in any segment.
    /// </summary>
    private static readonly Regex _winPathRegex = new(
        @"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n\(\)]+\\)*[^\\/:*?""<>|\r\n\(\)]+\.[A-Za-z0-9]{1,8}",
        RegexOptions.Compiled);

    /// <summary>
    /// Holds per-particle motion state; Element and Rotate start as null! and must be assigned
    /// before the particle is used.
    /// </summary>
    private sealed class AmbientParticle
    {
        public UIElement Element = null!;
        public double X;
        public double Y;
        public double SpeedY;
        public double DriftX;
        public double Phase;
        public double Angle;
        public double Spin;
        public RotateTransform Rotate = null!;
    }

    /// <summary>
    /// Pairs a file's name with its full path; both default to empty strings rather than null.
    /// </summary>
    public sealed class ViolationFolderItem
    {
        public string FileName { get; set; } = "";
        public string FullPath { get; set; } = "";
    }

    private async Task RunBackgroundLoopAsync(CancellationToken ct)
    {
        // MinValue lets the first eligible server sync run at once, while starting
        // lastAutoUpdateAttempt at now delays the first auto-update attempt by 30 seconds.
        var lastServerSync = DateTime.MinValue;
        var lastAutoUpdateAttempt = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var fivemRunning = FiveMService.IsFiveMRunning();
                var gameRunning = FiveMService.IsFiveMGameProcessRunning();
                // Auto-update is tried only while FiveM is closed and at most every 30 seconds;
                // the task is not awaited, so its failures never reach this loop.
                if (!fivemRunning && (DateTime.UtcNow - lastAutoUpdateAttempt).TotalSeconds >= 30)
                {
                    lastAutoUpdateAttempt = DateTime.UtcNow;
                    _ = TryTriggerAutoUpdateAsync(false);
                }
                // Game optimisation applies only when the game process is running and the user has
                // given consent.
                var optimizingForGame = gameRunning && _prefs.SmoothPlayConsent;
                _smoothPlay.Tick(optimizingForGame, _prefs.TimerResolutionEnabled, _prefs.LowerBusyAppsEnabled, _prefs.StandbyRamCleanerEnabled);
                // Invoke blocks until the dispatcher has run both UI updates.
                Dispatcher.Invoke(() =>
                {
                    UpdateFiveMLinkBadge(fivemRunning, gameRunning);
                    UpdateJoinButtonState();
                });
                if (_lastReport is not null)
                {
                    if (_verifiedWithServer)
                    {
                        if (!_runtimeFlagged)
                        {
                            // Once verified, a heartbeat goes out on every pass unless the client
                            // is runtime-flagged; its in-game and health results refine the badge.
                            var (hbOk, inGame, _) = await _api.SendHeartbeatAsync(
                                fivemRunning,
                                authorized: true,
                                runtimeFlags: _lastRuntimeFlags,
                                ct: ct);
                            Dispatcher.Invoke(() => UpdateFiveMLinkBadge(fivemRunning, gameRunning, inGame, heartbeatHealthy: hbOk));
                        }
                    }
                    else
                    {
                        // When not verified, in-game status is cleared and the report is re-sent
                        // only if it passed, nothing flagged or rejected it, and a full heartbeat
                        // interval has passed.
                        _inGameServer = false;
                        if (!_runtimeFlagged && !_serverRejected && _lastReport.Passed &&
                            (DateTime.UtcNow - lastServerSync).TotalSeconds >= _config.HeartbeatIntervalSeconds)
                        {
                            lastServerSync = DateTime.UtcNow;
                            // InvokeAsync yields a DispatcherOperation wrapping a Task; the first
                            // await gets that inner task and the second waits for the sync itself
                            // to finish.
                            await await Dispatcher.InvokeAsync(async () => await SyncReportWithServerAsync(_lastReport!, ct));
                        }
                    }
                }

                // Cancellation during this delay throws OperationCanceledException, which ends the
                // loop.
                await Task.Delay(TimeSpan.FromSeconds(_config.HeartbeatIntervalSeconds), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // keep the loop resilient if local game state cannot be read.
                try
                {
                    // Other errors back off for 2 seconds; cancellation during the back-off also
                    // ends the loop.
                    await Task.Delay(2000, ct);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    private async Task RunRuntimeMonitorAsync(CancellationToken ct)
    {
        var lastDeep = DateTime.MinValue;
        var scanEpochSeen = -1;
        var unknownPollCounter = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Ticks once per second and does nothing while there is no report, a scan is
                // running, or the client is flagged or rejected.
                await Task.Delay(TimeSpan.FromMilliseconds(1000), ct);
                if (_lastReport is null || _runtimeFlagged || _isScanning || _serverRejected)
                    continue;

                // A new scan epoch clears the safe PID set so every process is judged again;
                // starting at -1 makes any non-negative epoch count as new on the first pass.
                var epoch = Volatile.Read(ref _scanEpoch);
                if (epoch != scanEpochSeen)
                {
                    _safeRuntimePids.Clear();
                    scanEpochSeen = epoch;
                }

                var fivemRunning = FiveMService.IsFiveMRunning();
                var gameRunning = FiveMService.IsFiveMGameProcessRunning();
                var armed = fivemRunning || _autoMinimizeArmed;

                if (!armed)
                {
                    // When FiveM closes after a scanned session, the flags reset so the next
                    // launch triggers a fresh full scan.
                    if (_didFullFiveMScanForSession)
                    {
                        _didFullFiveMScanForSession = false;
                        _safeRuntimePids.Clear();
                        _waitingForFiveM = true;
                        Dispatcher.Invoke(RefreshScanHeadlineText);
                    }
                    continue;
                }

                if (!_didFullFiveMScanForSession)
                {
                    // A pending or required update blocks scanning, so each retry waits 3 seconds
                    // plus the 1-second tick.
                    var updateBlocked = _updateRequired || await CheckUpdateGateAsync(promptIfAvailable: true);
                    if (updateBlocked)
                    {
                        await Task.Delay(3000, ct);
                        continue;
                    }

                    // On failure the session flag stays false, so a later pass scans again unless
                    // the violation handling sets one of the skip conditions.
                    var (fullPassed, fullDetails, fullReport) = await await Dispatcher.InvokeAsync(() => RunFullScanAsync(ct));
                    if (!fullPassed)
                    {
                        _lastReport = fullReport;
                        var initialBlocking = UnknownExeMonitor.EvaluateInitialBlockingExes().findings;
                        await HandleRuntimeViolationAsync(true, true, fullDetails, initialBlocking, ct);
                        continue;
                    }

                    _lastReport = fullReport;
                    _didFullFiveMScanForSession = true;
                    // The delta check runs against the current safe set right after a clean full
                    // scan; its result is ignored here.
                    _scanRunner.RunFastProcessDeltaCheck(_safeRuntimePids);
                    Dispatcher.Invoke(RefreshScanHeadlineText);
                    _ = _unknownExeMonitor.PollAndReportAsync(_api, _hwid, ct);
                    continue;
                }

                var (quickPassed, quickDetails, quickFindings) = _scanRunner.RunFastProcessDeltaCheck(_safeRuntimePids);
                if (!quickPassed)
                {
                    await HandleRuntimeViolationAsync(fivemRunning, armed, quickDetails, quickFindings, ct);
                    continue;
                }

                // Unknown executables are polled on every second passing tick, roughly every 2
                // seconds.
                if (++unknownPollCounter >= 2)
                {
                    unknownPollCounter = 0;
                    _ = _unknownExeMonitor.PollAndReportAsync(_api, _hwid, ct);
                }

                // Deep checks run only while the game process is up and at most every 30 seconds;
                // lastDeep starting at MinValue lets the first one run at once.
                if (!gameRunning || (DateTime.UtcNow - lastDeep).TotalSeconds < 30)
                    continue;

                lastDeep = DateTime.UtcNow;
                var (deepPassed, deepDetails) = await _scanRunner.RunDeepRuntimeCheckAsync(ct);
                if (!deepPassed)
                {
                    var initialBlocking = UnknownExeMonitor.EvaluateInitialBlockingExes().findings;
                    await HandleRuntimeViolationAsync(fivemRunning, armed, deepDetails, initialBlocking, ct);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Clearing _isScanning matters when a full scan throws, since the skip check at
                // the top would otherwise block every later pass.
                _isScanning = false;
            }
        }
    }

    private async Task<(bool passed, List<string> details, FullScanReport localReport)> RunFullScanAsync(CancellationToken ct)
    {
        _isScanning = true;
        _waitingForFiveM = false;
        SetHeadline("#FF85C0", IsVi ? "Đang quét bảo mật khi mở FiveM..." : "Scanning PC for FiveM session...",
            IsVi ? "Đang kiểm tra nhanh trước khi vào server (~2 giây)" : "Running security checks as FiveM starts...");
        AnimateProgressTo(0);
        UpdateJoinButtonState();

        // Progress captures the current synchronization context, so callbacks reach
        // AnimateProgressTo on the dispatcher that called this method.
        var progress = new Progress<double>(v => AnimateProgressTo(v));
        var report = await _scanRunner.RunFullScanAsync(_checkItems, progress, _config.BlockOnWarnings, ct);

        // A non-zero integrity result fails the scan even if every check passed, and is added to
        // details in hex, e.g. 0x1F.
        var native = SelvoNexBridge.CheckIntegrity();
        var details = new List<string>(report.Failures);
        if (native != 0)
            details.Add($"Native anti-tamper triggered (0x{native:X})");

        _isScanning = false;
        return (report.Passed && native == 0, details, report);
    }
}
