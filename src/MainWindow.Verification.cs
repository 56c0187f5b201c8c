/*
 * Runs the scan-and-verify side of the launcher window. A scan report goes to
 * SyncReportWithServerAsync, which sends it to the AC API, attaching screenshots and findings when
 * the report failed. The reply sets the shared flags _verifiedWithServer and _serverRejected and
 * the server badge, and a ban id sends the window into ApplyBannedUiState. StartHeartbeatLoop
 * starts background loops on a shared token; one of them hands child-process findings to
 * HandleRuntimeViolationAsync, which reports them and then flags the UI on the dispatcher thread.
 * _currentBlockingFindings is shared by the blocking dialog, the kill-and-rescan button and the
 * violation-folder buttons. JoinServer_Click launches FiveM only after both the local and the
 * server checks pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Engine;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;
using System.Windows.Controls;
using System.Diagnostics;

namespace FiveMLauncherAC
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A null GraphicsMode counts as "ULTRA", so only an explicit low mode or active == false
        /// hides the ring. While it is active, one turn takes 1.2 s, which is 300 degrees per
        /// second.
        /// </summary>
        private void SetRadarScanning(bool active)
        {
            // ToUpperInvariant makes the test case-insensitive, so "low" and "Low" also turn the
            // radar off.
            if (!active || (_prefs.GraphicsMode ?? "ULTRA").ToUpperInvariant() == "LOW")
            {
                ScanRadarRing.Visibility = Visibility.Collapsed;
                // Passing null removes the running rotation, so the angle falls back to its base
                // value instead of freezing mid-turn.
                ScanRadarRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            }
            else
            {
                ScanRadarRing.Visibility = Visibility.Visible;
                var anim = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(1.2),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // Calling BeginAnimation again with the default handoff replaces any rotation
                // already running, so repeated calls do not stack animations.
                ScanRadarRotate.BeginAnimation(RotateTransform.AngleProperty, anim);
            }
        }

        /// <summary>
        /// The accent brush is built once and shared by the icon, the title and the ECG wave, so
        /// all three always show the same colour.
        /// </summary>
        private void UpdateStatusBanner(string bgHex, string borderHex, string accentHex, string title, string sub)
        {
            ScanStatusBanner.Background = BrushFromHex(bgHex);
            ScanStatusBanner.BorderBrush = BrushFromHex(borderHex);
            var brush = BrushFromHex(accentHex);
            ScanStatusBannerIcon.Stroke = brush;
            ScanStatusBannerTitle.Foreground = brush;
            ScanStatusBannerTitle.Text = title;
            ScanStatusBannerSub.Text = sub;
            EcgWavePath.Stroke = brush;
        }

        /// <summary>
        /// Builds the union of the blocking findings' ExePath values and any Windows-style paths
        /// that _winPathRegex finds in the last report's failure and warning texts. The set ignores
        /// case, so "C:\A.exe" and "c:\a.exe" become one entry. The result is sorted without regard
        /// to case, so the picker order stays stable. It is recomputed on every call, so it always
        /// reflects the current findings and report.
        /// </summary>
        private List<string> ExtractViolationFilePaths()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var f in _currentBlockingFindings)
            {
                if (!string.IsNullOrWhiteSpace(f.ExePath))
                    paths.Add(f.ExePath.Trim());
            }

            if (_lastReport != null)
            {
                var sources = _lastReport.Failures.Concat(_lastReport.Warnings);
                foreach (var source in sources)
                {
                    foreach (Match m in _winPathRegex.Matches(source))
                    {
                        // TrimEnd strips any run of these characters at the end, so a match such
                        // as "C:\Tools\x.exe)." becomes "C:\Tools\x.exe".
                        var raw = m.Value.Trim().TrimEnd('.', ',', ';', ')');
                        // Matches shorter than six characters are dropped. For example, "C:\ab"
                        // has five characters and is not added.
                        if (raw.Length >= 6)
                            paths.Add(raw);
                    }
                }
            }

            return paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The button is hidden when there are no paths. The count appears in its label only for
        /// two or more, for example "Open Folder (3)".
        /// </summary>
        private void RefreshViolationFolderButton()
        {
            var paths = ExtractViolationFilePaths();
            if (paths.Count == 0)
            {
                OpenViolationsFolderBtn.Visibility = Visibility.Collapsed;
                return;
            }

            OpenViolationsFolderBtn.Visibility = Visibility.Visible;
            OpenViolationsFolderText.Text = paths.Count == 1
                ? (IsVi ? "Mở thư mục" : "Open Folder")
                : (IsVi ? $"Mở thư mục ({paths.Count})" : $"Open Folder ({paths.Count})");
        }

        /// <summary>
        /// One path is revealed directly without the picker. Two or more fill the picker list with
        /// file name and full path and open the modal.
        /// </summary>
        private void OpenViolationsFolder_Click(object sender, RoutedEventArgs e)
        {
            UiSoundService.PlayClick(_prefs.UiSoundEnabled);
            var paths = ExtractViolationFilePaths();
            if (paths.Count == 0) return;

            if (paths.Count == 1)
            {
                RevealPathInExplorer(paths[0]);
                return;
            }

            ViolationFolderList.ItemsSource = paths
                .Select(p => new ViolationFolderItem
                {
                    FileName = System.IO.Path.GetFileName(p),
                    FullPath = p
                })
                .ToList();
            ShowModal(ViolationFolderOverlay, ViolationFolderCard);
        }

        /// <summary>
        /// The path must arrive as a non-blank string in the clicked element's Tag. Any other
        /// sender or Tag is ignored.
        /// </summary>
        private void OpenSelectedViolationFolder_Click(object sender, RoutedEventArgs e)
        {
            UiSoundService.PlayClick(_prefs.UiSoundEnabled);
            if (sender is FrameworkElement fe && fe.Tag is string path && !string.IsNullOrWhiteSpace(path))
                RevealPathInExplorer(path);
        }

        private void CloseViolationPicker_Click(object sender, RoutedEventArgs e)
        {
            HideModal(ViolationFolderOverlay, ViolationFolderCard);
        }

        /// <summary>
        /// An existing file is opened in Explorer with "/select", which highlights it. Otherwise
        /// the containing folder is opened if it exists, and nothing happens if neither exists. The
        /// path is quoted so spaces survive. Every exception is swallowed, so a failed Explorer
        /// launch never reaches the caller.
        /// </summary>
        private static void RevealPathInExplorer(string fullPath)
        {
            try
            {
                if (System.IO.File.Exists(fullPath))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{fullPath}\"") { UseShellExecute = true });
                    return;
                }

                // GetDirectoryName gives null for a root or an empty path, which the blank check
                // below covers.
                var dir = System.IO.Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir))
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Returns the desktop and app screenshots as base64 text. Either one stays null when
        /// capture fails, because every exception is swallowed. With killFiveMFirst, FiveM is
        /// killed and the capture waits 160 ms. The capture runs on the thread pool, and
        /// bypassCooldown is passed through unchanged.
        /// </summary>
        private async Task<(string? Desktop, string? App)> CaptureViolationEvidenceAsync(IReadOnlyList<UnknownExeFinding> findings, bool killFiveMFirst, bool bypassCooldown = false)
        {
            string? desktopB64 = null;
            string? appB64 = null;
            try
            {
                if (killFiveMFirst)
                {
                    FiveMService.KillFiveM();
                    try { await Task.Delay(160); } catch { }
                }

                (desktopB64, appB64) = await Task.Run(() => CaptureSuspiciousScreenshotsAsync(findings, false, bypassCooldown));
                // This is reached only when the capture did not throw. The rescan handlers reset
                // it to DateTime.MinValue.
                _lastScreenshotUtc = DateTime.UtcNow;
            }
            catch { }
            return (desktopB64, appB64);
        }

        /// <summary>
        /// The findings are stored in _currentBlockingFindings before the modal opens, because
        /// KillBlockingExesAndRescan_Click and ExtractViolationFilePaths read that field later.
        /// dueToFiveMKill only picks the title and subtitle wording.
        /// </summary>
        private void ShowBlockingExeDialog(List<UnknownExeFinding> findings, bool dueToFiveMKill)
        {
            _currentBlockingFindings = findings;
            BlockingExeList.ItemsSource = _currentBlockingFindings;

            if (dueToFiveMKill)
            {
                BlockModalTitle.Text = IsVi ? "FiveM đã bị tắt do phát hiện phần mềm lạ!" : "FiveM Closed: Prohibited Software!";
                BlockModalSub.Text = IsVi
                    ? "Bạn đã bật hoặc ẩn phần mềm không hợp lệ trong lúc kết nối / chơi game. Hãy bấm nút dưới để tắt phần mềm lạ rồi quét lại:"
                    : "An unverified or hidden program was detected while connecting/playing FiveM. Close the listed software and re-scan:";
            }
            else
            {
                BlockModalTitle.Text = IsVi ? "Phát hiện phần mềm lạ cần tắt" : "Unverified Software Detected";
                BlockModalSub.Text = IsVi
                    ? "Bấm nút bên dưới để tự động đóng các phần mềm lạ rồi quét lại trước khi vào server:"
                    : "Click below to close the listed unverified programs and re-scan before joining:";
            }

            BlockDismissBtn.Content = IsVi ? "Để sau" : "Later";
            BlockKillAndRescanBtn.Content = IsVi ? "⚡ Tắt các phần mềm trên & Quét lại" : "⚡ Close Listed & Re-Scan";

            ShowModal(BlockingExeOverlay, BlockingExeCard);
        }

        /// <summary>
        /// linked records whether FiveM is running at submit time. A passing report is sent with no
        /// screenshots or findings. The result takes one of three paths: a transport or HTTP
        /// failure, where ok is false and the badge reflects the error prefix; an accepted but
        /// unverified reply, which becomes Rejected, or the ban state when a ban id came back; or
        /// verified.
        /// </summary>
        private async Task SyncReportWithServerAsync(FullScanReport report, CancellationToken ct)
        {
            var vi = IsVi;
            var linked = FiveMService.IsFiveMRunning();

            string? desktopB64 = null;
            string? appB64 = null;
            List<UnknownExeFinding>? findingsToSync = null;

            if (!report.Passed)
            {
                // The blocking exes are evaluated again here rather than reusing
                // _currentBlockingFindings, and the first tuple element is discarded.
                var (_, findings) = UnknownExeMonitor.EvaluateInitialBlockingExes(true, null);
                findingsToSync = findings;

                // The cooldown is bypassed so that a failed report always tries to attach fresh
                // evidence.
                var evidence = await CaptureViolationEvidenceAsync(findings, killFiveMFirst: false, bypassCooldown: true);
                desktopB64 = evidence.Desktop;
                appB64 = evidence.App;
            }

            var (ok, serverVerified, error) = await _api.SubmitVerificationAsync(report, _hwid, linked, ct, desktopB64, appB64, findingsToSync);
            
            // This is stored even on success, so JoinServer_Click can quote the latest error text.
            // The failure branch below calls StartsWith on it, so it must be non-null whenever ok
            // is false.
            _lastSyncError = error;
            if (!ok)
            {
                _verifiedWithServer = false;
                // Prefixes are compared ordinally. "Server 426 ..." makes rejected true and also
                // matches the "Server " test below, but the update label wins and the colour is
                // red.
                var rejected = error.StartsWith("Server 403", StringComparison.Ordinal) || error.StartsWith("Server 426", StringComparison.Ordinal);
                _serverRejected = rejected;

                // The update attempt is started and not awaited, so the badge is set without
                // waiting for it.
                if (rejected)
                    _ = TryTriggerAutoUpdateAsync(false);

                var isBackendHttpError = error.StartsWith("Server ", StringComparison.Ordinal);
                ServerSyncBadgeText.Text = rejected
                    ? (vi ? "Server: Cần cập nhật bản mới" : "Server: Update Required")
                    : (isBackendHttpError
                        ? (vi ? "Server: Sai Secret/Lỗi HTTP" : "Server: Auth/HTTP Error")
                        : (vi ? "Server: Chưa kết nối" : "Server: Unreachable"));
                ServerSyncBadgeText.ToolTip = error;
                // Examples: "Server 500" gives "Auth/HTTP Error" in red (#F87171), and an error
                // text without the "Server " prefix gives "Unreachable" in amber (#FBBF24).
                ServerSyncBadgeText.Foreground = BrushFromHex(isBackendHttpError ? "#F87171" : "#FBBF24");
                UpdateJoinButtonState();
                return;
            }

            _verifiedWithServer = serverVerified;
            // An accepted reply that is not verified counts as a server rejection, so the two
            // flags are always opposite on this path.
            _serverRejected = !serverVerified;

            if (serverVerified)
            {
                ServerSyncBadgeText.Text = vi ? "Server: Đã xác thực ✓" : "Server: Verified ✓";
                ServerSyncBadgeText.Foreground = BrushFromHex("#34D399");
            }
            else
            {
                // With ban id 42 the English badge reads "Server: Banned (#42)". Without an id it
                // reads "Server: Rejected".
                ServerSyncBadgeText.Text = _api.LastBanId.HasValue ? $"Server: {(vi ? $"Đã Ban (#{_api.LastBanId.Value})" : $"Banned (#{_api.LastBanId.Value})")}" : $"Server: {(vi ? "Từ chối" : "Rejected")}";
                ServerSyncBadgeText.Foreground = BrushFromHex("#F87171");

                if (_api.LastBanId.HasValue)
                {
                    // ApplyBannedUiState updates the join button itself, so returning here skips
                    // the call at the end.
                    ApplyBannedUiState(_api.LastBanId.Value, _api.LastBanReason);
                    return;
                }
            }
            UpdateJoinButtonState();
        }

        /// <summary>
        /// Sets all three flags so the join button stays blocked, stops the dot pulse and the
        /// radar, and repaints the headline, banner, alert card and badge with the ban id. When the
        /// reason is blank, a generic appeal line replaces it. The first line of the notice body is
        /// in Vietnamese in both languages.
        /// </summary>
        private void ApplyBannedUiState(int banId, string? reason)
        {
            var vi = IsVi;
            _verifiedWithServer = false;
            _serverRejected = true;
            _runtimeFlagged = true;
            SetDotPulsing(false);
            SetRadarScanning(false);

            var headline = vi ? $"Tài khoản / Thiết bị đã bị Ban (#{banId})" : $"Account / Device Banned (#{banId})";
            var detail = string.IsNullOrWhiteSpace(reason)
                ? (vi ? "BẠN ĐÃ BỊ CẤM · Liên hệ Development để được hỗ trợ" : "YOU ARE BANNED · Contact Development for appeal")
                : (vi ? "Lý do" : "Reason") + ": " + reason;

            SetHeadline("#FF4567", headline, detail);
            UpdateStatusBanner("#2A121B", "#FF4567", "#FF4567",
                vi ? $"Đã bị Ban (#{banId})" : $"Banned (#{banId})",
                vi ? "Chặn truy cập cho tới khi được Staff gỡ ban." : "Access blocked until unbanned by Staff.");
            UpdateSecurityAlertCard("#7F1D1D", "#FF4567", "#FF80BF",
                vi ? $"Đã Ban (#{banId})" : $"Banned (#{banId})",
                detail);

            ServerSyncBadgeText.Text = vi ? $"Server: Đã Ban (#{banId})" : $"Server: Banned (#{banId})";
            ServerSyncBadgeText.Foreground = BrushFromHex("#F87171");
            UpdateJoinButtonState();

            UiSoundService.PlayAlert(_prefs.UiSoundEnabled);
            ShowBunnyNotice(headline, $"BẠN ĐÃ BỊ CẤM, NẾU ĐÂY LÀ NHẦM LẪN HÃY LIÊN HỆ DEVELOPMENT.\nBanId: {banId}\n{(string.IsNullOrWhiteSpace(reason) ? "" : (vi ? "Lý do" : "Reason") + ": " + reason)}", "⛔", "#FF4567");
        }

        /// <summary>
        /// Calling this again cancels and disposes the previous token, so only one set of loops
        /// runs at a time. The two loops below wake every 15 seconds. Cancellation during the delay ends a
        /// loop, and any other exception is swallowed so one failed round does not stop it.
        /// </summary>
        private void StartHeartbeatLoop()
        {
            // The old source is cancelled before it is disposed, so loops still waiting on its
            // token stop instead of running on.
            _heartbeatCts?.Cancel();
            _heartbeatCts?.Dispose();
            _heartbeatCts = new CancellationTokenSource();
            var ct = _heartbeatCts.Token;
            // The background loop, the runtime monitor and the two loops below all share this
            // token, so one Cancel stops all four.
            _ = Task.Run(() => RunBackgroundLoopAsync(ct), ct);
            _ = Task.Run(() => RunRuntimeMonitorAsync(ct), ct);

            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(15), ct);
                        // FiveM state is sampled before the skip test, and the values are used
                        // only when a violation is reported.
                        var running = FiveMService.IsFiveMRunning();
                        var connecting = FiveMService.IsFiveMConnecting();
                        
                        // Chỉ ping đến API nếu nó đang có tồn tại trong server / đang có quan hệ connect hoặc đã verify
                        if (!_inGameServer && _lastReport == null && !_verifiedWithServer)
                            continue;

                        // Child-process collection runs on the thread pool. Each finding becomes a
                        // flag such as "CHILD_EXE:<ProductInfo>".
                        var childExeFindings = await Task.Run(() => UnknownExeMonitor.CollectRuntimeChildFindings(_hwid));
                        var runtimeFlags = childExeFindings.Select(f => $"CHILD_EXE:{f.ProductInfo}").ToList();
                        
                        // Only evidence is a violation (the clean heartbeat is RunBackgroundLoopAsync's).
                        bool shouldPing = childExeFindings.Count > 0;
                        if (shouldPing)
                        {
                            // The in-game argument is true if FiveM is connecting, running or
                            // already marked in a game server.
                            await HandleRuntimeViolationAsync(running, connecting || running || _inGameServer, runtimeFlags, childExeFindings, ct);
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch { }
                }
            }, ct);

            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(15), ct);
                        // The remote-flag check receives the launcher's local hash each round,
                        // every 15 seconds.
                        if (!ct.IsCancellationRequested)
                            await CheckAndSyncRemoteFlagsAsync(SelfUpdaterService.GetLocalHash(), ct);
                    }
                    catch (OperationCanceledException) { break; }
                    catch { }
                }
            }, ct);
        }

        /// <summary>
        /// Runs from a background loop. It captures evidence, bypassing the cooldown, and sends a
        /// heartbeat carrying it. If the server had not already verified this machine, it also
        /// submits a failed report whose failures are the flags, with zero duration. LastBanId is
        /// read only after those calls, so it reflects their replies. All UI and flag changes are
        /// then made on the dispatcher thread.
        /// </summary>
        private async Task HandleRuntimeViolationAsync(bool fivemRunning, bool isConnectingOrInGame, List<string> flags, List<UnknownExeFinding> exeFindings, CancellationToken ct)
        {

            var evidence = await CaptureViolationEvidenceAsync(exeFindings, killFiveMFirst: false, bypassCooldown: true);
            var desktopB64 = evidence.Desktop;
            var appB64 = evidence.App;

            await _api.SendHeartbeatAsync(fivemRunning, inGameServer: isConnectingOrInGame, flags, ct, desktopB64, appB64, exeFindings);

            if (!_verifiedWithServer)
            {
                var report = new FullScanReport { Passed = false, Duration = TimeSpan.Zero };
                report.Failures.AddRange(flags);
                await _api.SubmitVerificationAsync(report, _hwid, fivemRunning, ct, desktopB64, appB64, exeFindings);
            }

            var banId = _api.LastBanId;
            // Invoke blocks the calling loop until the UI work finishes, so the next round cannot
            // overlap this one.
            Dispatcher.Invoke(() =>
            {
                _runtimeFlagged = true;
                _verifiedWithServer = false;
                _serverRejected = true;
                _inGameServer = false;
                // Auto-minimize is disarmed and the in-game mark is cleared, so the window comes
                // back to the front and the next join has to pass the gates again.
                _autoMinimizeArmed = false;

                SetHeadline("#F87171", 
                    banId.HasValue 
                        ? (IsVi ? $"Bị Ban (#{banId.Value}) · Phát hiện phần mềm vi phạm!" : $"Banned (#{banId.Value}) · Violation Detected!")
                        : (IsVi ? "Phát hiện phần mềm không hợp lệ!" : "Runtime Violation Detected"),
                    string.Join(" · ", flags.Take(2)));

                ServerSyncBadgeText.Text = banId.HasValue 
                    ? (IsVi ? $"Server: Đã Ban (#{banId.Value})" : $"Server: Banned (#{banId.Value})")
                    : (IsVi ? "Server: Đã chặn & gửi log" : "Server: Blocked & Logged");
                ServerSyncBadgeText.Foreground = BrushFromHex("#F87171");
                UpdateFiveMLinkBadge(FiveMService.IsFiveMRunning(), FiveMService.IsFiveMGameProcessRunning());
                UpdateJoinButtonState();

                RestoreFromTrayAndFocus();

                // Findings without a ban open the blocking dialog so the user can close the listed
                // programs. A ban, or flags with no findings, shows a notice instead.
                if (exeFindings.Count > 0 && !banId.HasValue)
                {
                    ShowBlockingExeDialog(exeFindings, dueToFiveMKill: false);
                }
                else
                {
                    // With flags A to E, details becomes "A\n• B\n• C\n• D", and the notice puts
                    // the leading "• " before it.
                    var details = string.Join("\n• ", flags.Take(4));
                    var notice = banId.HasValue 
                        ? $"BẠN ĐÃ BỊ CẤM, NẾU ĐÂY LÀ NHẦM LẪN HÃY LIÊN HỆ DEVELOPMENT.\nBanId: {banId.Value}\n\nChi tiết phát hiện:\n• {details}"
                        : (IsVi ? "Hệ thống phát hiện bất thường và đã ngắt kết nối khỏi server:\n• " : "Suspicious activity detected and disconnected from server:\n• ") + details;
                    ShowBunnyNotice(
                        banId.HasValue 
                            ? (IsVi ? $"Tài khoản / Thiết bị đã bị Ban (#{banId.Value})" : $"Banned (#{banId.Value})")
                            : (IsVi ? "Phát hiện can thiệp trái phép!" : "Security Violation Detected!"),
                        notice,
                        "⛔", "#F87171");
                }
            });
        }

        /// <summary>
        /// Has two gates. The last local report must exist and have passed. The server must have
        /// verified it, and if it has not, one sync without cancellation is tried before giving up
        /// with the sync error. Auto-minimize is armed before the launch so it is already set when
        /// FiveM appears, and it is disarmed again if the launch throws.
        /// </summary>
        private async void JoinServer_Click(object sender, RoutedEventArgs e)
        {
            if (_lastReport is null || !_lastReport.Passed)
            {
                ShowBunnyNotice(
                    IsVi ? "Chưa đạt bảo mật" : "Security Check Required",
                    IsVi ? "Máy chưa đạt kiểm tra bảo mật. Vui lòng tắt phần mềm lạ và bấm Quét lại." : "PC check has not passed yet. Please close unverified tools and Re-Scan.",
                    "⚠", "#F87171");
                return;
            }

            if (!_verifiedWithServer)
            {
                await SyncReportWithServerAsync(_lastReport, CancellationToken.None);
                if (!_verifiedWithServer)
                {
                    ShowBunnyNotice(
                        IsVi ? "Chưa kết nối được Server" : "Server Sync Failed",
                        IsVi ? $"Chưa xác thực được với server AC API ({_config.ApiBaseUrl}).\nChi tiết: {_lastSyncError}" : $"Cannot verify with AC API ({_config.ApiBaseUrl}).\nDetail: {_lastSyncError}",
                        "⚠", "#FBBF24");
                    return;
                }
            }

            try
            {
                _autoMinimizeArmed = true;
                FiveMService.LaunchAndConnect(_config.FiveMConnectEndpoint);
                FiveMLinkDot.Fill = BrushFromHex("#60A5FA");
                FiveMLinkText.Text = IsVi ? $"Đang mở FiveM -> {_config.FiveMConnectEndpoint}..." : $"Launching FiveM -> {_config.FiveMConnectEndpoint}...";
            }
            catch (Exception ex)
            {
                _autoMinimizeArmed = false;
                ShowBunnyNotice(
                    IsVi ? "Lỗi mở FiveM" : "Launch Error",
                    $"Không mở được FiveM: {ex.Message}",
                    "✕", "#F87171");
            }
        }

        private void DismissBlockingModal_Click(object sender, RoutedEventArgs e)
        {
            HideModal(BlockingExeOverlay, BlockingExeCard);
        }

        /// <summary>
        /// Works in two passes. First each finding's PID is killed with its child tree. Then every
        /// process is checked, and any whose image path matches a finding's path, ignoring case, is
        /// killed too. This catches a program that restarted under a new PID. The launcher's own
        /// process is skipped in both passes. Afterwards the modal closes, the screenshot time is
        /// reset so the next scan can capture again, and a new scan starts without being awaited.
        /// </summary>
        private void KillBlockingExesAndRescan_Click(object sender, RoutedEventArgs e)
        {
            var pathsToKill = new HashSet<string>(
                _currentBlockingFindings.Where(f => !string.IsNullOrWhiteSpace(f.ExePath)).Select(f => f.ExePath),
                StringComparer.OrdinalIgnoreCase);

            // Kill by PID
            foreach (var finding in _currentBlockingFindings)
            {
                try
                {
                    // A PID of zero or below is skipped.
                    if (finding.Pid > 0 && finding.Pid != Environment.ProcessId)
                    {
                        using var p = Process.GetProcessById(finding.Pid);
                        if (!p.HasExited)
                            p.Kill(true);
                    }
                }
                catch { }
            }

            // Fallback kill by path
            if (pathsToKill.Count > 0)
            {
                foreach (var pr in Process.GetProcesses())
                {
                    try
                    {
                        if (pr.Id == Environment.ProcessId) continue;
                        // Only a path string that matches exactly, apart from case, counts.
                        // Failures for protected processes fall into the empty catch.
                        var pathCandidate = NativeMethods.GetProcessImagePath(pr.Id);
                        if (!string.IsNullOrWhiteSpace(pathCandidate) && pathsToKill.Contains(pathCandidate))
                        {
                            if (!pr.HasExited)
                                pr.Kill(true);
                        }
                    }
                    catch { }
                    finally
                    {
                        // Every Process from GetProcesses is disposed, whether it was killed,
                        // skipped or threw.
                        pr.Dispose();
                    }
                }
            }

            HideModal(BlockingExeOverlay, BlockingExeCard);
            _lastScreenshotUtc = DateTime.MinValue;
            _ = StartScanAndVerifyAsync();
        }

        private void Rescan_Click(object sender, RoutedEventArgs e)
        {
            // Without consent given this session, the consent modal opens and no scan starts.
            if (!_hasConsentedThisSession)
            {
                ShowConsentModal(firstLaunch: false);
                return;
            }
            _lastScreenshotUtc = DateTime.MinValue;
            _ = StartScanAndVerifyAsync();
        }

        /// <summary>
        /// _isUpdatingNow blocks the check while an update is already in progress. The button is
        /// disabled for the check and re-enabled in finally, including on the early return and on
        /// exceptions. A found update runs the interactive update. Otherwise the notice shows at
        /// most the first eight characters of the local hash, so "abcdef1234" appears as
        /// "abcdef12..." and a blank hash as "?...".
        /// </summary>
        private async void UpdateLauncher_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingNow) return;
            var vi = IsVi;
            UpdatePillBtn.IsEnabled = false;
            try
            {
                var result = await SelfUpdaterService.CheckUpdateAvailabilityAsync(_config.ApiBaseUrl, CancellationToken.None);
                // The result is stored before the error check, so a failed check also replaces the
                // pending update info.
                _pendingUpdateInfo = result;

                if (!string.IsNullOrEmpty(result.Error))
                {
                    ShowBunnyNotice(
                        vi ? "Không kiểm tra được cập nhật" : "Update Check Failed",
                        result.Error,
                        "⚠", "#FBBF24");
                    return;
                }
                if (result.HasUpdate)
                {
                    UpdateUpdateButtonBadge(true);
                    UpdateJoinButtonState();
                    await ExecuteInteractiveUpdateAsync();
                }
                else
                {
                    UpdateUpdateButtonBadge(false);
                    UpdateJoinButtonState();
                    var localShort = string.IsNullOrEmpty(result.CurrentHash)
                        ? "?"
                        : result.CurrentHash.Substring(0, Math.Min(8, result.CurrentHash.Length));
                    ShowBunnyNotice(
                        vi ? "Đã là phiên bản mới nhất" : "Up to Date",
                        vi
                            ? $"Bạn đang chạy phiên bản Bunny Launcher mới nhất ({localShort}...).\nKhông cần cập nhật thêm."
                            : $"You are running the latest Bunny Launcher ({localShort}...).\nNo update needed.",
                        "✓", "#34D399");
                }
            }
            finally
            {
                UpdatePillBtn.IsEnabled = true;
            }
        }

        private void OpenSmoothPlay_Click(object sender, RoutedEventArgs e)
        {
            // Each box's change saves all three, so the saved values are read before any is set.
            var timer = _prefs.TimerResolutionEnabled;
            var lowerBusy = _prefs.LowerBusyAppsEnabled;
            var ramCleaner = _prefs.StandbyRamCleanerEnabled;
            SmoothConsentChk.IsChecked = _prefs.SmoothPlayConsent;
            SmoothTimerChk.IsChecked = timer;
            SmoothLowerBusyChk.IsChecked = lowerBusy;
            SmoothRamCleanerChk.IsChecked = ramCleaner;
            // Only the explanatory text depends on the Windows version.
            TimerCompatibilityText.Text = SmoothPlayService.IsWindows11OrNewer
                ? (IsVi ? "Windows 11 · hỗ trợ timer 0.5 ms riêng cho tiến trình game" : "Windows 11 · per-process 0.5 ms timer supported while FiveM runs")
                : (IsVi ? "Windows 10 · dùng timer 1 ms khi đang chơi và tự khôi phục khi thoát" : "Windows 10 · applies 1 ms timer while FiveM runs, restored on exit");
            // Enables the option boxes only when consent is checked.
            UpdateSmoothPlayControlState();
            ShowModal(SmoothPlayOverlay, SmoothPlayCard);
        }

        /// <summary>
        /// A null IsChecked counts as no consent. While consent is off, the notice shows and the
        /// three option boxes stay disabled.
        /// </summary>
        private void UpdateSmoothPlayControlState()
        {
            var consentGranted = SmoothConsentChk.IsChecked == true;
            SmoothConsentNotice.Visibility = consentGranted ? Visibility.Collapsed : Visibility.Visible;
            SmoothTimerChk.IsEnabled = consentGranted;
            SmoothLowerBusyChk.IsEnabled = consentGranted;
            SmoothRamCleanerChk.IsEnabled = consentGranted;
        }

        /// <summary>
        /// Withdrawing consent unchecks all three options and has _smoothPlay restore everything it
        /// applied, before the preferences are saved.
        /// </summary>
        private void SmoothConsentChanged(object sender, RoutedEventArgs e)
        {
            _prefs.SmoothPlayConsent = SmoothConsentChk.IsChecked == true;
            if (!_prefs.SmoothPlayConsent)
            {
                SmoothTimerChk.IsChecked = false;
                SmoothLowerBusyChk.IsChecked = false;
                SmoothRamCleanerChk.IsChecked = false;
                _smoothPlay.RestoreAll();
            }
            _prefs.Save();
            UpdateSmoothPlayControlState();
        }

        /// <summary>
        /// All three options are read from their boxes whichever one changed, so the saved
        /// preferences always match the current boxes.
        /// </summary>
        private void SmoothOptionChanged(object sender, RoutedEventArgs e)
        {
            _prefs.TimerResolutionEnabled = SmoothTimerChk.IsChecked == true;
            _prefs.LowerBusyAppsEnabled = SmoothLowerBusyChk.IsChecked == true;
            _prefs.StandbyRamCleanerEnabled = SmoothRamCleanerChk.IsChecked == true;
            _prefs.Save();
        }

        private void CloseSmoothPlay_Click(object sender, RoutedEventArgs e)
        {
            HideModal(SmoothPlayOverlay, SmoothPlayCard);
        }
    }
}
