/*
 * Drives the main window's live status and update flow. Background loops poll the city server's
 * player count and re-check for launcher updates on tasks tied to _heartbeatCts, and they pass
 * results back to the UI thread through Dispatcher. One modal (BunnyDialogOverlay with
 * BunnyDialogCard) is reused for notices, update prompts, failure reports and the exit
 * confirmation: each caller fills in its text and stores callbacks in _dialogPrimaryAction and
 * _dialogSecondaryAction, which the click handlers later run. Update state is shared through
 * _updateRequired, _isUpdatingNow and _pendingUpdateInfo, so the watch loop skips its checks while
 * an update is pending or running. The graphics mode decides whether entrance, count-up and
 * decorative animations run, or whether values are simply assigned.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Services;
using WpfColor = System.Windows.Media.Color;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDataFormats = System.Windows.DataFormats;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfButton = System.Windows.Controls.Button;

namespace FiveMLauncherAC
{
    public partial class MainWindow : Window
    {
        private void RunChecksGridStaggerAnimation()
        {
            // Skipped entirely in LOW graphics mode; a null mode counts as ULTRA, matching
            // ApplyGraphicsMode.
            if ((_prefs.GraphicsMode ?? "ULTRA").ToUpperInvariant() == "LOW") return;

            // Queued at Loaded priority so that item containers can exist by the time it runs;
            // items whose ContainerFromIndex is still null are skipped and keep their normal
            // appearance.
            this.Dispatcher.BeginInvoke(() =>
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                for (int i = 0; i < ChecksGrid.Items.Count; i++)
                {
                    var container = ChecksGrid.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                    if (container == null) continue;

                    // Opacity and offset are set before the animations start, so each item stays
                    // hidden and lowered during its BeginTime delay instead of flashing visible.
                    container.Opacity = 0;
                    var tt = new TranslateTransform(0, 14);
                    container.RenderTransform = tt;

                    // Each item starts 42 ms after the one before it: item 0 at 0 ms, item 3 at
                    // 126 ms, item 10 at 420 ms. The grid therefore fades in and slides up 14 px
                    // as a cascade.
                    var delay = TimeSpan.FromMilliseconds(i * 42);

                    container.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260))
                        { BeginTime = delay, EasingFunction = ease });
                    tt.BeginAnimation(TranslateTransform.YProperty,
                        new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(280))
                        { BeginTime = delay, EasingFunction = ease });
                }
            }, DispatcherPriority.Loaded);
        }

        private void StartCityPlayerCountLoop()
        {
            // When _heartbeatCts is null the token is CancellationToken.None, and the loop then
            // runs until the process ends.
            var token = _heartbeatCts?.Token ?? CancellationToken.None;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation ends the loop. Any other failure is swallowed and retried
                        // after the normal delay, so the card keeps showing its previous state.
                        var status = await _api.FetchCityServerStatusAsync(token);
                        // _lastCityStatus is written from the worker thread; only the card redraw
                        // is marshalled to the UI thread.
                        _lastCityStatus = status;
                        await Dispatcher.InvokeAsync(() => UpdateCityStatusCard(status));
                    }
                    catch (OperationCanceledException) { break; }
                    catch { }

                    // The interval has a floor of 10 s: a configured 3 becomes 10, while 30 stays
                    // 30. A cancel during the wait also ends the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(10, _config.PlayerCountRefreshSeconds)), token); }
                    catch (OperationCanceledException) { break; }
                }
            }, token);
        }

        /// <summary>
        /// A server that is reachable and reports a player count shows Online, the count and the
        /// fill percentage. Any other result, including a reachable server without a count, shows
        /// the amber No data state.
        /// </summary>
        private void UpdateCityStatusCard(ServerApiClient.CityServerStatus status)
        {
            bool vi = IsVi;
            if (status.Reachable && status.Players.HasValue)
            {
                int players = status.Players.Value;
                // A missing or zero MaxSlots shows "--" and 0% fill, so there is no division by
                // zero.
                int maxSlots = status.MaxSlots ?? 0;
                string maxStr = maxSlots > 0 ? maxSlots.ToString() : "--";

                CityStatusDot.Fill = BrushFromHex("#35E69A");
                CityStatusText.Text = vi ? "Đang hoạt động" : "Online";
                CityStatusText.Foreground = BrushFromHex("#35E69A");

                // Example: 45 players of 64 slots gives 70.3125, shown as "70.3%". A player count
                // above the slot total is clamped to 100.
                double pct = maxSlots > 0 ? Math.Clamp((double)players / maxSlots * 100, 0, 100) : 0;
                CitySlotProgressBar.Value = pct;
                CitySlotPercentText.Text = $"{pct:0.0}%";

                // The value is set directly in LOW mode, on the first reading after a No data
                // state (_displayedPlayerCount is -1), or when the count has not changed.
                // Otherwise it counts up or down from the number currently shown.
                if ((_prefs.GraphicsMode ?? "ULTRA").ToUpperInvariant() == "LOW" || _displayedPlayerCount < 0 || _displayedPlayerCount == players)
                {
                    _displayedPlayerCount = players;
                    CityPlayerCountText.Text = $"{players} / {maxStr}";
                    return;
                }

                AnimatePlayerCount(players, maxStr);
            }
            else
            {
                // -1 marks that no count is on screen, so the next valid reading is written
                // without animation.
                _displayedPlayerCount = -1;
                CityStatusDot.Fill = BrushFromHex("#FFB74D");
                CityStatusText.Text = vi ? "Không có dữ liệu" : "No data";
                CityStatusText.Foreground = BrushFromHex("#FFB74D");
                CityPlayerCountText.Text = "-- / --";
                CitySlotProgressBar.Value = 0;
                CitySlotPercentText.Text = "0%";
            }
        }

        /// <summary>
        /// Moves the displayed number toward target over 16 ticks of 30 ms (about 480 ms) with a
        /// cubic ease-out. Any running count timer is stopped first, so two timers never write the
        /// text at the same time.
        /// </summary>
        private void AnimatePlayerCount(int target, string maxStr)
        {
            _playerCountAnimTimer?.Stop();
            // Math.Max keeps the -1 "nothing shown" marker from being used as a starting value.
            int start = Math.Max(0, _displayedPlayerCount);
            int steps = 16;
            int tick = 0;
            _playerCountAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _playerCountAnimTimer.Tick += (_, _) =>
            {
                tick++;
                double p = Math.Min(1.0, (double)tick / steps);
                // Worked example counting from 20 to 36: tick 8 gives p 0.5, eased 0.875, so 20 +
                // 16 × 0.875 = 34 is shown. Early ticks move fast and late ticks move slowly.
                double eased = 1 - Math.Pow(1 - p, 3);
                int current = (int)Math.Round(start + (target - start) * eased);
                _displayedPlayerCount = current;
                CityPlayerCountText.Text = $"{current} / {maxStr}";

                // The final tick writes target exactly, so rounding cannot leave the number one
                // off, and it stops the timer.
                if (tick >= steps)
                {
                    _displayedPlayerCount = target;
                    CityPlayerCountText.Text = $"{target} / {maxStr}";
                    _playerCountAnimTimer?.Stop();
                }
            };
            _playerCountAnimTimer.Start();
        }

        /// <summary>
        /// Records in _updateRequired whether an update is required; the watch loop reads this flag
        /// and stops re-checking while it is true. It also restyles the update pill: amber with an
        /// urgent label when true, default colors and a plain "Update" label otherwise.
        /// </summary>
        private void UpdateUpdateButtonBadge(bool hasUpdate)
        {
            _updateRequired = hasUpdate;
            if (hasUpdate)
            {
                UpdatePillBtn.Background = BrushFromHex("#D97706");
                UpdatePillBtn.BorderBrush = BrushFromHex("#FFB74D");
                UpdatePillBtn.Foreground = BrushFromHex("#FFFFFF");
                UpdateLabel.Text = IsVi ? "UPDATE MỚI!" : "UPDATE NOW!";
            }
            else
            {
                UpdatePillBtn.Background = BrushFromHex("#1E1322");
                UpdatePillBtn.BorderBrush = BrushFromHex("#7A2552");
                UpdatePillBtn.Foreground = BrushFromHex("#FFF1F8");
                UpdateLabel.Text = "Update";
            }
        }

        /// <summary>
        /// Opens a page through shell execution with the default handler. A blank argument, or one
        /// that is not an absolute http or https URI, is replaced by the built-in fix page address.
        /// Launch errors are ignored.
        /// </summary>
        private static void OpenFixDownloadPage(string? url = null)
        {
            try
            {
                string target = !string.IsNullOrWhiteSpace(url)
                    ? url!
                    : "https://dallezo.example/fix";
                // The scheme check means only web links are handed to the shell; file paths and
                // other schemes fall back to the built-in address.
                if (!Uri.TryCreate(target, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
                {
                    target = "https://dallezo.example/fix";
                }
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Fills the shared dialog as a mandatory update prompt. Cancel is collapsed, so the only
        /// choices are updating now or opening the download page.
        /// </summary>
        private void ShowBunnyUpdatePrompt(SelfUpdaterService.UpdateAvailabilityResult upd)
        {
            bool vi = IsVi;
            // Hashes are shortened to at most 8 characters for display; a null or empty hash shows
            // "?".
            string currentShort = string.IsNullOrEmpty(upd.CurrentHash) ? "?" : upd.CurrentHash[..Math.Min(8, upd.CurrentHash.Length)];
            string latestShort = string.IsNullOrEmpty(upd.LatestHash) ? "?" : upd.LatestHash[..Math.Min(8, upd.LatestHash.Length)];

            DialogIconText.Text = "⬆";
            DialogIconText.Foreground = BrushFromHex("#FBBF24");
            BunnyDialogCard.BorderBrush = BrushFromHex("#FBBF24");
            DialogTitleText.Text = vi ? "Cần cập nhật Bunny Launcher!" : "Bunny Launcher Update Required!";
            DialogMessageText.Text = vi
                ? $"Máy bạn đang chạy bản Launcher cũ ({currentShort}...), server đã có bản mới ({latestShort}...).\n\n" +
                  "Để tránh quét nhầm phần mềm hợp lệ (như Medal / ReShade) và bảo mật đúng chuẩn, bạn phải bấm UPDATE ngay trước khi quét máy hoặc vào server."
                : $"You are running an outdated Launcher build ({currentShort}...), while server expects ({latestShort}...).\n\n" +
                  "Please click UPDATE now before scanning your PC or joining the server.";
            DialogPrimaryBtn.Content = vi ? "⚡ UPDATE NGAY" : "⚡ UPDATE NOW";
            DialogSecondaryBtn.Content = vi ? "Mở web tải (/fix)" : "Open Download Page";
            DialogSecondaryBtn.Visibility = Visibility.Visible;
            DialogCancelBtn.Visibility = Visibility.Collapsed;

            _dialogPrimaryAction = () =>
            {
                // The modal is hidden before the update starts, because
                // ExecuteInteractiveUpdateAsync reports its progress in the headline and the
                // badge.
                HideModal(BunnyDialogOverlay, BunnyDialogCard);
                _ = ExecuteInteractiveUpdateAsync();
            };
            _dialogSecondaryAction = () =>
            {
                OpenFixDownloadPage("https://dallezo.example/fix");
            };

            // A z-index of 99 lifts the overlay above its sibling elements in the panel.
            Panel.SetZIndex(BunnyDialogOverlay, 99);
            ShowModal(BunnyDialogOverlay, BunnyDialogCard);
        }

        /// <summary>
        /// Re-runs the update gate with prompting every 45 s until the heartbeat token is
        /// cancelled. The delay comes first, so the first check happens 45 s after the loop starts.
        /// </summary>
        private void StartUpdateWatchLoop()
        {
            var token = _heartbeatCts?.Token ?? CancellationToken.None;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Background re-check for a newer launcher build.
                        await Task.Delay(TimeSpan.FromSeconds(45), token);
                        // Skipped while an update is running or already flagged, so an open prompt
                        // is not rebuilt every cycle. Once _updateRequired is set, only another
                        // caller of CheckUpdateGateAsync or UpdateUpdateButtonBadge clears it.
                        if (_isUpdatingNow || _updateRequired) continue;
                        await CheckUpdateGateAsync(promptIfAvailable: true);
                    }
                    catch (OperationCanceledException) { break; }
                    catch { }
                }
            }, token);
        }

        /// <summary>
        /// Asks SelfUpdaterService whether a newer build exists, stores the result in
        /// _pendingUpdateInfo, and returns true when an update blocks play. Any exception returns
        /// false, so a failed check does not block the user.
        /// </summary>
        private async Task<bool> CheckUpdateGateAsync(bool promptIfAvailable)
        {
            try
            {
                var upd = await SelfUpdaterService.CheckUpdateAvailabilityAsync(_config.ApiBaseUrl, CancellationToken.None);
                _pendingUpdateInfo = upd;
                bool blocked = upd.HasUpdate;

                // Runs synchronously on the UI thread because the watch loop calls this method
                // from a worker thread.
                Dispatcher.Invoke(() =>
                {
                    UpdateUpdateButtonBadge(blocked);
                    UpdateJoinButtonState();
                    if (blocked && promptIfAvailable)
                    {
                        // Any scan or wait-for-game state in progress is abandoned, so the
                        // headline and the join button reflect the update block instead.
                        _isScanning = false;
                        _waitingForFiveM = false;
                        SetDotPulsing(false);
                        SetRadarScanning(false);
                        SetHeadline("#FBBF24",
                            IsVi ? "Có bản UPDATE Launcher mới!" : "Launcher Update Required!",
                            IsVi ? "Vui lòng bấm UPDATE NGAY trước khi quét máy hoặc mở server"
                                 : "Please click UPDATE NOW before scanning PC or joining server");
                        ServerSyncBadgeText.Text = IsVi ? "Server: Cần Update Launcher" : "Server: Update Required";
                        ServerSyncBadgeText.Foreground = BrushFromHex("#FBBF24");
                        // Called again after the scan flags are cleared, so the join button state
                        // is computed from their new values.
                        UpdateJoinButtonState();

                        // Always pop the dialog when a launcher update is required, including
                        // after the window was hidden to the tray or minimised.
                        if (!IsVisible || WindowState == WindowState.Minimized)
                        {
                            RestoreFromTrayAndFocus();
                        }

                        // If the dialog is already open, for example as an exit confirmation or a
                        // previous prompt, its content is left as it is rather than replaced.
                        if (BunnyDialogOverlay.Visibility != Visibility.Visible)
                        {
                            ShowBunnyUpdatePrompt(upd);
                        }
                    }
                });

                return blocked;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads and applies the update while reporting progress, and exits the app on success.
        /// The _isUpdatingNow guard turns repeated clicks or retries into no-ops while a run is
        /// active.
        /// </summary>
        private async Task ExecuteInteractiveUpdateAsync()
        {
            if (_isUpdatingNow) return;
            _isUpdatingNow = true;
            UpdateJoinButtonState();
            SetDotPulsing(true);

            SetHeadline("#5EEAD4",
                IsVi ? "Đang cập nhật Bunny Launcher..." : "Updating Bunny Launcher...",
                IsVi ? "Đang tải file mới và tự khởi động lại, vui lòng chờ..." : "Downloading latest build and restarting...");

            try
            {
                var result = await SelfUpdaterService.DownloadAndApplyUpdateDetailedAsync(
                    _config.ApiBaseUrl,
                    CancellationToken.None,
                    msg =>
                    {
                        // Progress messages are posted to the UI thread asynchronously, so the
                        // updater never waits on the UI to draw a message.
                        Dispatcher.BeginInvoke(() =>
                        {
                            ServerSyncBadgeText.Text = msg;
                            ServerSyncBadgeText.Foreground = BrushFromHex("#5EEAD4");
                            ScanSubText.Text = msg;
                        });
                    });

                if (result.Success)
                {
                    // On success the application exits without clearing _isUpdatingNow, so no
                    // second update can begin before shutdown.
                    Dispatcher.Invoke(() => ExitApplication());
                    return;
                }

                // On failure the flag and the UI are reset. The error dialog appears only when
                // ErrorMessage is set; otherwise the user just sees the join button restored.
                _isUpdatingNow = false;
                SetDotPulsing(false);
                UpdateJoinButtonState();
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    bool vi = IsVi;
                    SetHeadline("#F87171",
                        vi ? "Không thể tự cập nhật trực tiếp" : "Direct update failed",
                        vi ? "Thử lại hoặc tải trực tiếp từ trang web /fix"
                           : "Retry or download manually from /fix");

                    DialogIconText.Text = "⚠";
                    DialogIconText.Foreground = BrushFromHex("#F87171");
                    BunnyDialogCard.BorderBrush = BrushFromHex("#F87171");
                    DialogTitleText.Text = vi ? "Cập nhật chưa thành công" : "Update Failed";
                    DialogMessageText.Text = result.ErrorMessage;
                    DialogPrimaryBtn.Content = vi ? "Thử lại" : "Retry";
                    DialogSecondaryBtn.Content = vi ? "Mở web tải (/fix)" : "Open /fix";
                    DialogCancelBtn.Content = vi ? "Đóng" : "Close";
                    DialogSecondaryBtn.Visibility = Visibility.Visible;
                    DialogCancelBtn.Visibility = Visibility.Visible;
                    // Retry hides the dialog and calls this method again; the guard lets it
                    // through because the flag was cleared above.
                    _dialogPrimaryAction = () =>
                    {
                        HideModal(BunnyDialogOverlay, BunnyDialogCard);
                        _ = ExecuteInteractiveUpdateAsync();
                    };
                    _dialogSecondaryAction = () => OpenFixDownloadPage("https://dallezo.example/fix");
                    ShowModal(BunnyDialogOverlay, BunnyDialogCard);
                }
            }
            catch
            {
                // An exception resets state in the same way as a reported failure, but shows no
                // dialog.
                _isUpdatingNow = false;
                SetDotPulsing(false);
                UpdateJoinButtonState();
            }
        }

        /// <summary>
        /// Applies an update without prompting and exits if one was applied. Unless
        /// allowWhenFiveMOpen is set, it does nothing while FiveMService.IsFiveMRunning returns
        /// true. Errors and "not applied" both return false.
        /// </summary>
        private async Task<bool> TryTriggerAutoUpdateAsync(bool allowWhenFiveMOpen = false)
        {
            try
            {
                if (!allowWhenFiveMOpen && FiveMService.IsFiveMRunning()) return false;

                bool applied = await SelfUpdaterService.CheckAndApplyUpdateAsync(
                    _config.ApiBaseUrl,
                    CancellationToken.None,
                    msg =>
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            ServerSyncBadgeText.Text = msg;
                            ServerSyncBadgeText.Foreground = BrushFromHex("#5EEAD4");
                        });
                    });

                if (applied)
                {
                    Dispatcher.Invoke(() => ExitApplication());
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Opens or creates the named event App.ActivateEventName and waits on it from a worker
        /// thread; each signal restores the window from the tray. Because the event is AutoReset,
        /// one Set wakes one wait and then resets.
        /// </summary>
        private void StartActivateListener()
        {
            try
            {
                _activateEvent = new EventWaitHandle(
                    false, EventResetMode.AutoReset,
                    App.ActivateEventName);

                _ = Task.Run(() =>
                {
                    // The loop runs until _activateEvent becomes null or WaitOne throws, as it
                    // does once the handle has been disposed.
                    while (_activateEvent != null)
                    {
                        try
                        {
                            bool signaled = _activateEvent.WaitOne();
                            if (!signaled) break;
                            Dispatcher.Invoke(() => RestoreFromTray());
                        }
                        catch { break; }
                    }
                });
            }
            catch { /* nếu không tạo được event thì bỏ qua, không ảnh hưởng chính */ }
        }

        /// <summary>
        /// Every 2 s on the UI thread, asks FiveMService whether any related process and whether
        /// the game process are running, then refreshes the link badge and the join button.
        /// </summary>
        private void StartFiveMPollTimer()
        {
            _fiveMPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _fiveMPollTimer.Tick += (_, _) =>
            {
                bool anyRunning = FiveMService.IsFiveMRunning();
                bool gameRunning = FiveMService.IsFiveMGameProcessRunning();
                UpdateFiveMLinkBadge(anyRunning, gameRunning);
                UpdateJoinButtonState();
            };
            _fiveMPollTimer.Start();
        }

        /// <summary>
        /// Shows a plain acknowledgement in which OK only closes the dialog. The secondary action
        /// is set to null so that a callback left over from an earlier dialog cannot run.
        /// </summary>
        private void ShowBunnyNotice(string title, string message, string icon = "♡", string accentHex = "#FF85C0")
        {
            DialogIconText.Text = icon;
            DialogIconText.Foreground = BrushFromHex(accentHex);
            BunnyDialogCard.BorderBrush = BrushFromHex(accentHex);
            DialogTitleText.Text = title;
            DialogMessageText.Text = message;
            DialogPrimaryBtn.Content = "OK";
            DialogSecondaryBtn.Visibility = Visibility.Collapsed;
            DialogCancelBtn.Visibility = Visibility.Collapsed;

            _dialogPrimaryAction = () => HideModal(BunnyDialogOverlay, BunnyDialogCard);
            _dialogSecondaryAction = null;

            ShowModal(BunnyDialogOverlay, BunnyDialogCard);
        }

        /// <summary>
        /// Exit confirmation: the primary button hides the window to the tray, the secondary button
        /// exits, and Cancel only closes the dialog. The wording depends on whether FiveMService
        /// reports a running process at the moment the dialog is built.
        /// </summary>
        private void ShowBunnyExitConfirm()
        {
            bool vi = IsVi;
            DialogIconText.Text = "⚠";
            DialogIconText.Foreground = BrushFromHex("#FBBF24");
            BunnyDialogCard.BorderBrush = BrushFromHex("#FB7185");
            
            bool running = FiveMService.IsFiveMRunning();
            DialogTitleText.Text = running
                ? (vi ? "FiveM đang chạy!" : "FiveM is running!")
                : (vi ? "Xác nhận thoát Bunny Launcher" : "Confirm Exit Bunny Launcher");
                
            DialogMessageText.Text = running
                ? (vi ? "Nếu tắt hẳn Bunny Launcher lúc này, bạn sẽ bị ngắt kết nối khỏi server ngay lập tức.\n\nBạn muốn thu nhỏ xuống khay hệ thống hay thoát hẳn?" 
                      : "Closing Bunny Launcher now will immediately disconnect you from the server.\n\nWould you like to minimise to tray or exit completely?")
                : (vi ? "Nếu tắt hẳn Launcher, Anti-Cheat và Tâm ngắm sẽ dừng hoạt động.\n\nBạn muốn thu nhỏ xuống khay hệ thống hay thoát hẳn?" 
                      : "Closing Launcher will stop Anti-Cheat protection and Crosshair overlay.\n\nWould you like to minimise to tray or exit completely?");

            DialogPrimaryBtn.Content = vi ? "Thu nhỏ xuống khay" : "Minimise to Tray";
            DialogSecondaryBtn.Content = vi ? "Thoát hẳn" : "Exit Anyway";
            DialogCancelBtn.Content = vi ? "Huỷ" : "Cancel";
            DialogSecondaryBtn.Visibility = Visibility.Visible;
            DialogCancelBtn.Visibility = Visibility.Visible;

            _dialogPrimaryAction = () =>
            {
                HideModal(BunnyDialogOverlay, BunnyDialogCard);
                // vi is captured when the dialog is built, so the tray message uses the language
                // that was active at that time.
                HideToTray(vi ? "Launcher tiếp tục bảo vệ phiên chơi ở khay hệ thống." : "Launcher stays active in the system tray.");
            };
            _dialogSecondaryAction = () =>
            {
                HideModal(BunnyDialogOverlay, BunnyDialogCard);
                ExitApplication();
            };

            ShowModal(BunnyDialogOverlay, BunnyDialogCard);
        }

        /// <summary>
        /// Runs whichever action the most recent dialog setup stored; if none is stored, it just
        /// closes the dialog.
        /// </summary>
        private void DialogPrimary_Click(object sender, RoutedEventArgs e)
        {
            if (_dialogPrimaryAction != null) _dialogPrimaryAction();
            else HideModal(BunnyDialogOverlay, BunnyDialogCard);
        }

        private void DialogSecondary_Click(object sender, RoutedEventArgs e)
        {
            if (_dialogSecondaryAction != null) _dialogSecondaryAction();
            else HideModal(BunnyDialogOverlay, BunnyDialogCard);
        }

        private void DialogCancel_Click(object sender, RoutedEventArgs e)
        {
            HideModal(BunnyDialogOverlay, BunnyDialogCard);
        }

        /// <summary>
        /// Shows the overlay at full opacity. If the card has a ScaleTransform, it is reset to 1 so
        /// the card appears at normal size.
        /// </summary>
        private void ShowModal(Grid overlay, Border card)
        {
            overlay.Opacity = 1.0;
            overlay.Visibility = Visibility.Visible;
            if (card.RenderTransform is ScaleTransform scale)
            {
                scale.ScaleX = 1.0;
                scale.ScaleY = 1.0;
            }
        }

        /// <summary>
        /// Only collapses the overlay; the stored actions stay in place until the next dialog setup
        /// overwrites them.
        /// </summary>
        private void HideModal(Grid overlay, Border card)
        {
            overlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The percentage label updates at once. The bar animates over 180 ms when effects are on
        /// and the window is visible; otherwise the running animation is removed first, because a
        /// held animation value would override the assigned Value.
        /// </summary>
        private void AnimateProgressTo(double targetValue)
        {
            ScanPercentText.Text = $"{Math.Round(targetValue)}%";
            if (_prefs.UiEffectsEnabled && IsVisible)
            {
                var anim = new DoubleAnimation(targetValue, TimeSpan.FromMilliseconds(180));
                ScanProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, anim);
            }
            else
            {
                ScanProgressBar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty, null);
                ScanProgressBar.Value = targetValue;
            }
        }

        // The dot stays fully visible; the active state shows through text and card colors.
        private void SetDotPulsing(bool active)
        {
            ScanHeadlineDot.Opacity = 1.0;
        }

        private void ApplyUiEffectsPreference()
        {
            // Re-applies the current mode. Decorations stay paused if they were already paused or
            // if the window is minimised or hidden.
            ApplyGraphicsMode(_prefs.GraphicsMode, _decorPaused || WindowState == WindowState.Minimized || !IsVisible);
        }

        /// <summary>
        /// Normalises the mode: null or unrecognised becomes ULTRA, and case and surrounding spaces
        /// are ignored. It then sets UiEffectsEnabled, the UI frame-rate target (LOW 15, BALANCED
        /// 30, ULTRA 60) and the glow opacities.
        /// </summary>
        private void ApplyGraphicsMode(string? modeRaw, bool paused)
        {
            _decorPaused = paused;
            string mode = (modeRaw ?? "ULTRA").Trim().ToUpperInvariant();
            if (mode != "LOW" && mode != "BALANCED" && mode != "ULTRA") mode = "ULTRA";

            _prefs.UiEffectsEnabled = mode != "LOW";
            _currentUiFps = mode == "LOW" ? 15 : (mode == "BALANCED" ? 30 : 60);

            bool enableGlow = mode != "LOW";
            MascotGlowEffect.Opacity = enableGlow ? 0.55 : 0.0;
            CityCardGlowEffect.Opacity = enableGlow ? 0.28 : 0.0;
            AlertGlowEffect.Opacity = enableGlow ? 0.40 : 0.0;
            JoinGlowEffect.Opacity = enableGlow ? 0.58 : 0.0;
            SakuraDecorCanvas.Visibility = Visibility.Visible;

            // Pausing only stops the decorative loops; glow opacity still follows the mode set
            // above.
            if (paused || mode == "LOW")
            {
                StopAllDecorativeAnimations();
                return;
            }

            StartDecorativeLoops(mode);
        }

        /// <summary>
        /// Stops the decor timer and removes every particle from both the canvas and _particles.
        /// Decorative animations are cleared by passing null to BeginAnimation, which returns each
        /// property to its base value.
        /// </summary>
        private void StopAllDecorativeAnimations()
        {
            _decorAnimTimer?.Stop();
            AmbientParticleCanvas.Children.Clear();
            _particles.Clear();

            MascotFloatTransform.BeginAnimation(TranslateTransform.YProperty, null);
            MascotRingRotate.BeginAnimation(RotateTransform.AngleProperty, null);

            ProgressShineTransform.BeginAnimation(TranslateTransform.XProperty, null);
            // The shine transform lives inside the button template, so it is looked up by name and
            // is skipped when the template has not been applied.
            var joinShineTransform = (JoinServerButton.Template?.FindName("JoinShineTransform", JoinServerButton) as TranslateTransform);
            if (joinShineTransform != null)
            {
                joinShineTransform.BeginAnimation(TranslateTransform.XProperty, null);
            }

            JoinRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            JoinRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            JoinEnergyRing.BeginAnimation(UIElement.OpacityProperty, null);
            // Opacity is set to 0 explicitly after its animation is removed, so the ring ends
            // hidden rather than at whatever base value it had.
            JoinEnergyRing.Opacity = 0.0;

            // Both parallax layers return to a zero offset so they sit at rest while decorations
            // are stopped.
            ParallaxTransform1.X = 0;
            ParallaxTransform1.Y = 0;
            ParallaxTransform2.X = 0;
            ParallaxTransform2.Y = 0;
        }
    }
}
