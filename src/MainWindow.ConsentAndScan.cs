/*
 * Keeps the main window's text in Vietnamese or English, runs the consent modal, and runs the
 * scan-and-verify flow that follows consent. ApplyLocalizedTexts rewrites every label from IsVi,
 * then redraws the consent modal, the language buttons, the scan headline and the join button;
 * each language handler saves the preference before calling it. Accepting consent saves it, sets
 * the session flag, closes the modal and calls StartScanAndVerifyAsync. That method passes the
 * update, Discord whitelist and ban gates first. It then either marks every check as waiting when
 * FiveM is closed, or runs the full scan, captures evidence and reports to the server.
 * RefreshScanHeadlineText turns the shared state (_lastReport, _waitingForFiveM, the update flags)
 * into one headline state, and the scan fields (_scanCts, _scanEpoch, _isScanning, the
 * verification flags) are shared across runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;
using CheckSeverity = FiveMLauncherAC.Models.CheckSeverity;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Point = System.Windows.Point;
using DataObject = System.Windows.DataObject;
using IDataObject = System.Windows.IDataObject;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using FiveMLauncherAC.Engine;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace FiveMLauncherAC
{
    public partial class MainWindow
    {
        /// <summary>
        /// Reads IsVi once so the whole pass uses one language. It also re-runs the helpers that
        /// build their own text (update badge, city status card, check rows, Discord card, consent
        /// modal), so those follow the switch too. Calling it again only rewrites the same values,
        /// so every language change can safely redraw everything through it.
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            var vi = IsVi;

            // Sidebar quick tools
            SmoothPlayLabel.Text = vi ? "Chơi mượt" : "Smooth play";
            CrosshairLabel.Text = vi ? "Tâm ngắm" : "Crosshair";
            SettingsLabel.Text = vi ? "Cài đặt" : "Settings";
            QuickLangLabel.Text = vi ? "VI – EN" : "EN – VI";
            RescanLabel.Text = vi ? "Quét lại" : "Re-Scan";
            // The badge wording depends on the language, so it is rebuilt with the current
            // update-required flag instead of waiting for the next update check.
            UpdateUpdateButtonBadge(_updateRequired);

            // Hero section
            HeroDescText.Text = vi ? "Bảo vệ công bằng – Nâng tầm trải nghiệm" : "Fair-play protection – Elevate your experience";
            // The city name comes from configuration and is shown the same in both languages.
            CityNameText.Text = _config.CityName;
            CityPlayerLabelText.Text = vi ? "Người trong thành phố" : "Citizens in city";

            // Refresh server status text for new language
            UpdateCityStatusCard(_lastCityStatus);

            TrayHintText.Text = vi
                ? "Chỉ bấm VÀO THÀNH PHỐ, Launcher sẽ thu nhỏ xuống khay hệ thống, không tắt để tránh lỗi!"
                : "Click JOIN CITY and Launcher minimises to tray automatically · keep it open while playing!";

            // Advanced tools footer labels
            ToolCacheLabel.Text = vi ? "Dọn cache" : "Clear cache";
            ToolNetLabel.Text = vi ? "Reset mạng" : "Reset net";
            // This label is the same word in both languages.
            ToolLogLabel.Text = "Logging";
            ToolKillLabel.Text = vi ? "Đóng FiveM" : "Kill FiveM";

            // Bottom status bar
            FooterHowToLabel.Text = vi ? "Hướng dẫn" : "How to use";
            FooterPrivacyLabel.Text = vi ? "Quyền riêng tư & Kiểm tra" : "Privacy & Checks";
            FooterStatsLabel.Text = vi ? "Thống kê" : "Stats";

            // Anti-cheat check item rows
            ScanRunner.LocalizeCheckItems(_checkItems, vi);

            // Smooth play dialog
            SmoothTitleText.Text = vi ? "Chơi mượt (Smooth Play)" : "Smooth play";
            SmoothSubText.Text = vi
                ? "Chỉ hoạt động khi đang mở FiveM · tự động hoàn nguyên khi tắt game"
                : "Helpers that only work while the game is open · restored when the game closes";
            SmoothConsentNoticeText.Text = vi
                ? "Hãy tick ô xác nhận bên dưới trước khi bật các hỗ trợ"
                : "Tick the consent below before turning helpers on";
            SmoothTimerTitle.Text = vi ? "Windows Timer 0.5 ms" : "0.5 ms Windows timer";
            SmoothTimerDesc.Text = vi
                ? "Tăng độ mượt nhịp khung hình (giống TimerResolution) chỉ khi FiveM đang mở."
                : "Steadier frame pacing while FiveM is open (similar to TimerResolution).";
            SmoothBusyTitle.Text = vi ? "Giảm ưu tiên app nền nặng khi chơi" : "Lower busy background programs while playing";
            SmoothBusyDesc.Text = vi
                ? "Tạm hạ ưu tiên trình duyệt/updater nặng (không đụng Discord/OBS/FiveM) giúp giảm tụt FPS."
                : "Temporarily lowers heavy background apps (Discord/OBS/FiveM untouched) to avoid frame drops.";
            SmoothBusyNote.Text = vi ? "Giống Process Lasso · tự trả về bình thường khi tắt game" : "Similar to Process Lasso · restored immediately on exit";
            SmoothRamTitle.Text = vi ? "Dọn RAM chờ khi đầy (Standby RAM)" : "Standby RAM cleaner while playing";
            SmoothRamDesc.Text = vi
                ? "Khi RAM vượt 85%, dọn nhẹ bộ nhớ tạm tối đa 1 lần/60s. Không tắt bất kỳ app nào."
                : "When RAM exceeds 85%, safely trims idle working sets at most once per 60s. Never closes apps.";
            SmoothWarnTitle.Text = vi ? "Đọc kỹ trước khi bật" : "Read before using";
            SmoothWarnDesc.Text = vi
                ? "• Chỉ dùng API chuẩn của Windows · không đụng mạng hay tắt bảo mật · tự hoàn nguyên khi tắt game.\n• Bạn hoàn toàn tự nguyện lựa chọn bật các tính năng hỗ trợ này."
                : "• Uses standard Windows APIs only · never touches network or security · every change is undone when FiveM closes.\n• You choose to enable these optional helpers voluntarily.";
            SmoothConsentBoxText.Text = vi
                ? "Tôi đã đọc cảnh báo và tự nguyện bật các hỗ trợ chơi mượt này"
                : "I have read the warning and choose to enable these optional helpers voluntarily";
            SmoothCloseBtn.Content = vi ? "Đóng" : "Close";

            // Crosshair dialog
            ChTitleText.Text = vi ? "Tâm ngắm ngoài màn hình" : "Crosshair overlay";
            ChSubText.Text = vi
                ? "Vẽ tâm ngắm overlay bên ngoài · không chạm vào file hoặc bộ nhớ FiveM."
                : "External click-through overlay · never touches FiveM files or memory.";
            CrosshairEnableChk.Content = vi ? "Bật tâm ngắm (Enable Crosshair)" : "Enable Crosshair Overlay";
            CrosshairGlowChk.Content = vi ? "Light phát sáng (Neon Glow)" : "Neon Light Glow";
            ChStyleLabel.Text = vi ? "Kiểu tâm (8 mẫu)" : "Crosshair Style (8 presets)";
            ChColorLabel.Text = vi ? "Màu ánh sáng & Mã Hex tùy chỉnh" : "Light Color & Custom Hex";
            ChCustomHexLabel.Text = vi ? "Mã màu tùy chỉnh:" : "Custom Hex:";
            ChSizeLabel.Text = vi ? "Kích thước" : "Size";
            ChThickLabel.Text = vi ? "Độ dày nét" : "Thickness";
            ChGapLabel.Text = vi ? "Khe hở tâm (Gap)" : "Center Gap";
            ChOpacityLabel.Text = vi ? "Độ đậm (Opacity)" : "Opacity";
            ChBorderlessHintText.Text = vi
                ? "Lưu ý: Hãy chọn chế độ Không viền (Windowed Borderless) trong FiveM để tâm luôn hiển thị (kể cả 4:3). Toàn màn hình (Fullscreen) sẽ bị DirectX che overlay bên ngoài."
                : "Note: Set FiveM to Windowed Borderless so the crosshair stays visible (including 4:3). Exclusive Fullscreen hides external overlays.";
            ChResetBtn.Content = vi ? "Mặc định" : "Reset";
            ChCloseBtn.Content = vi ? "Đóng" : "Close";
            ChApplyBtn.Content = vi ? "Áp dụng" : "Apply";

            // Settings dialog
            SetTitleText.Text = vi ? "Cài đặt Launcher" : "Launcher settings";
            SetSubText.Text = vi ? "Các cài đặt an toàn · áp dụng ngay lập tức" : "Safe settings · changes apply immediately";
            SetTrayTitle.Text = vi ? "Thu nhỏ xuống khay hệ thống khi vào game" : "Minimise to the tray when you join";
            SetTrayDesc.Text = vi ? "Khi bạn bấm VÀO THÀNH PHỐ và vào FiveM, cửa sổ tự thu nhỏ" : "Minimises to tray when you launch FiveM via JOIN CITY";
            SetNotifyTitle.Text = vi ? "Hiện thông báo ở khay hệ thống" : "Tray notifications";
            SetNotifyDesc.Text =
                vi ? "Nhắc nhẹ khi Launcher thu nhỏ chạy ngầm bảo vệ game" : "Show a small tray tip when minimising to protect your session";
            SetGfxModeTitle.Text = vi ? "Chế độ đồ họa giao diện" : "UI Graphics Mode";
            SetGfxModeDesc.Text = vi
                ? "LOW tiết kiệm CPU/GPU · BALANCED 30 FPS · ULTRA đầy đủ hiệu ứng"
                : "LOW saves CPU/GPU · BALANCED 30 FPS · ULTRA full animations";
            SetUiSoundTitle.Text = vi ? "Âm thanh phản hồi giao diện (UI Sound)" : "UI Sound Effects";
            SetUiSoundDesc.Text = vi
                ? "Phát âm thanh nhẹ khi bấm nút, hoàn tất quét hoặc có cảnh báo"
                : "Play subtle sounds on clicks, scan completion, or alerts";
            SetSaveBtn.Content = vi ? "Xong" : "Done";

            // Picker dialog
            ViolationPickerTitle.Text = vi ? "Chọn thư mục chứa file vi phạm để mở" : "Choose a violation file folder to open";
            ViolationPickerSub.Text = vi
                ? "Bấm vào từng mục bên dưới để mở Windows Explorer trỏ đúng tới file đó."
                : "Click an item below to reveal that file in Windows Explorer.";
            ViolationPickerCloseBtn.Content = vi ? "Đóng" : "Close";

            // Loading screen
            LoadingSubText.Text = vi
                ? "Đang khởi tạo hệ thống bảo vệ Cyber Luxury..."
                : "Initializing Cyber Luxury Protection...";

            // Discord & Whitelist gate screen
            DiscordGateTitleText.Text = vi ? "Xác thực Discord & Whitelist" : "Discord & Whitelist Check";
            DiscordGateSubText.Text = vi
                ? "Launcher yêu cầu tài khoản Discord đã có Whitelist trên Web hoặc có Role Whitelist trong Discord Maple City trước khi quét."
                : "Launcher requires a Discord account with Web Whitelist or the Discord Whitelist Role before scanning.";
            DiscordGateReq1Text.Text = vi
                ? "• Tham gia máy chủ Discord Maple City"
                : "• Join the Maple City Discord server";
            DiscordGateReq2Text.Text = vi
                ? "• Tài khoản đã có Whitelist trên Discord hoặc trên Web"
                : "• Have Whitelist role on Discord or approval on Web";
            DiscordGateExitBtn.Content = vi ? "Thoát" : "Exit";
            DiscordGateWebBtn.Content = vi ? "Mở Web Whitelist" : "Open Web Whitelist";
            DiscordGateRetryBtn.Content = vi ? "Kiểm tra lại" : "Retry Check";
            // An empty or whitespace token counts as not logged in and offers a login. Any stored
            // token offers to switch account instead.
            DiscordGateLoginBtn.Content = string.IsNullOrWhiteSpace(_prefs.DiscordToken)
                ? (vi ? "Đăng nhập Discord" : "Login with Discord")
                : (vi ? "Đổi tài khoản Discord" : "Switch Discord");
            // Passed null rather than fresh account data, so the card is redrawn in the new
            // language without a new lookup here.
            UpdateDiscordSidebarCard(null);

            // Session Stats & Anti-Cheat stats dialog
            StatsTitleText.Text = vi ? "Thống kê phiên & Anti-Cheat" : "Session & Anti-Cheat Stats";
            StatsSubText.Text = vi ? "Số liệu thực tế từ hệ thống kiểm tra và server FiveM" : "Live metrics from Anti-Cheat scanner & FiveM server";
            StatServerLbl.Text = vi ? "Trạng thái thành phố" : "City status";
            StatPlayersLbl.Text = vi ? "Người trong thành phố" : "Citizens online";
            StatDurationLbl.Text = vi ? "Thời gian quét gần nhất" : "Last scan time";
            StatSummaryLbl.Text = vi ? "Kết quả 20 module" : "20-module summary";
            StatsCloseBtn.Content = vi ? "Đóng" : "Close";

            // The consent modal has its own VI/EN buttons, so it is coloured separately from the
            // main window's language buttons on the next line.
            UpdateConsentModalText(vi);
            HighlightLanguageButtons();

            // Skipped during a scan so the "checking" headline set by StartScanAndVerifyAsync is
            // not overwritten mid-run. Also skipped before any report exists.
            if (!_isScanning && _lastReport != null)
                RefreshScanHeadlineText();
            
            // Runs last so the join button's label and enabled state match both the new language
            // and the current scan flags.
            UpdateJoinButtonState();
        }

        /// <summary>Modal đồng ý — highlight nút VI / EN theo ngôn ngữ đang dùng.</summary>
        private void UpdateConsentModalText(bool vi)
        {
            // Once the user has consented this session, the decline button only hides the modal,
            // so it reads Close. Before that it quits the app, as ConsentDecline_Click shows, and
            // says so.
            if (vi)
            {
                ConsentTitleText.Text = "Chương trình kiểm tra và lưu giữ những gì";
                ConsentSubText.Text =
                    "Launcher này chỉ dùng để chống hack và bảo vệ công bằng khi vào Maple City:";

                ConsentBodyText.Text =
                    "Trước khi vào game (quét ~5–10 giây):\n" +
                    "• Tiến trình đang chạy, phần mềm hack/injector/debugger và các file .exe giả mạo hoặc đổi tên\n" +
                    "• Các file DLL lạ nạp vào FiveM & vùng nhớ/thread ẩn trong game (xác thực chữ ký số để không báo nhầm Discord / Steam / OBS / NVIDIA)\n" +
                    "• Proxy DLL / plugin lạ nằm trong thư mục FiveM\n" +
                    "• Phần mềm can thiệp mạng (Clumsy / NetLimiter / chỉnh sửa file hosts)\n" +
                    "• Tác vụ ngầm, Registry khởi động (IFEO, AppInit_DLLs), lịch sử chạy tool hack (BAM/Prefetch)\n" +
                    "• Tính toàn vẹn hệ thống (DSE / Test Signing / Kernel Debug / Driver BYOVD / HWID Spoofer)\n" +
                    "• Tâm ngắm Crosshair: chỉ vẽ overlay bên ngoài, KHÔNG chạm vào file hay bộ nhớ FiveM\n" +
                    "• Ảnh chụp màn hình khi vi phạm: chỉ chụp khi phát hiện phần mềm hack/can thiệp hoặc tắt Launcher giữa chừng để Admin đối chiếu\n\n" +
                    "Chỉ kết quả kiểm tra và mã băm phần cứng (HWID) được ký HMAC gửi về server FiveM để xác thực quyền kết nối vào maplecity.example.";

                ConsentChk1Text.Text = "Tôi đã đọc và hiểu rõ những gì được kiểm tra và dữ liệu gửi về server";
                ConsentChk2Text.Text = "Máy tính này là của tôi, hoặc chủ máy đồng ý chạy Launcher kiểm tra";
                ConsentDeclineBtn.Content = _hasConsentedThisSession ? "Đóng" : "Từ chối · thoát";
                ConsentAcceptBtn.Content = "Đồng ý · bắt đầu kiểm tra PC";
            }
            else
            {
                ConsentTitleText.Text = "What this program checks and keeps";
                ConsentSubText.Text =
                    "Made strictly to stop cheats and unauthorized tools when joining Maple City:";

                ConsentBodyText.Text =
                    "Before joining (~5–10 seconds):\n" +
                    "• Running cheat/injector/debugger programs, renamed cheats, and disguised executables\n" +
                    "• Unknown DLLs, injected threads & memory handles targeting FiveM (verified with Authenticode so Discord / Steam / OBS / NVIDIA are safe)\n" +
                    "• Unauthorized proxy DLLs or unsigned plugins inside FiveM\n" +
                    "• Network manipulation tools (Clumsy / NetLimiter / hosts file tampering)\n" +
                    "• Hidden scheduled tasks, startup hooks (IFEO, AppInit_DLLs), and recent execution history (BAM/Prefetch)\n" +
                    "• Kernel integrity (DSE / Test Signing / Kernel Debugging / BYOVD drivers / HWID Spoofer traces)\n" +
                    "• Crosshair overlay: external click-through overlay only; never touches FiveM files or memory\n" +
                    "• Violation screenshot: captured only on cheat detection or closing Launcher mid-game for Admin review\n\n" +
                    "Only the signed verification summary and hashed HWID are sent to the FiveM server to allow joining maplecity.example.";

                ConsentChk1Text.Text = "I have read and understood what is checked and what is sent to the server";
                ConsentChk2Text.Text = "This PC is mine, or its owner allows running the Launcher check";
                ConsentDeclineBtn.Content = _hasConsentedThisSession ? "Close" : "Decline · close";
                ConsentAcceptBtn.Content = "Acknowledge · start PC check";
            }

            // These are the same four brushes as in HighlightLanguageButtons. The active
            // language's button gets the primary background with onPrimary text, and the other
            // gets the inactive pair.
            var primary = BrushFromHex("#FF85C0");
            var onPrimary = BrushFromHex("#1A101B");
            var inactiveBg = BrushFromHex("#251A2E");
            var inactiveFg = BrushFromHex("#FFF1F7");

            ConsentLangViBtn.Background = vi ? primary : inactiveBg;
            ConsentLangViBtn.Foreground = vi ? onPrimary : inactiveFg;
            ConsentLangEnBtn.Background = !vi ? primary : inactiveBg;
            ConsentLangEnBtn.Foreground = !vi ? onPrimary : inactiveFg;
        }

        /// <summary>
        /// Applies the same active/inactive colouring to the main window's language buttons. It
        /// reads IsVi directly instead of taking a parameter.
        /// </summary>
        private void HighlightLanguageButtons()
        {
            var vi = IsVi;
            var primary = BrushFromHex("#FF85C0");
            var onPrimary = BrushFromHex("#1A101B");
            var inactiveBg = BrushFromHex("#251A2E");
            var inactiveFg = BrushFromHex("#FFF1F7");

            LangViBtn.Background = vi ? primary : inactiveBg;
            LangViBtn.Foreground = vi ? onPrimary : inactiveFg;
            LangEnBtn.Background = !vi ? primary : inactiveBg;
            LangEnBtn.Foreground = !vi ? onPrimary : inactiveFg;
        }

        private void ToggleQuickLanguage_Click(object sender, RoutedEventArgs e)
        {
            // Flips on IsVi: Vietnamese becomes "en" and anything else becomes "vi". Saving before
            // redrawing keeps the choice for the next launch.
            _prefs.Language = IsVi ? "en" : "vi";
            _prefs.Save();
            ApplyLocalizedTexts();
        }

        /// <summary>Modal đồng ý / từ chối.</summary>
        private void ShowConsentModal(bool firstLaunch)
        {
            // If consent was accepted in an earlier launch, both boxes start ticked and Accept is
            // enabled, so one click is enough. Otherwise Accept stays disabled until
            // ConsentCheckChanged sees both boxes ticked.
            ConsentChk1.IsChecked = _prefs.ConsentAccepted;
            ConsentChk2.IsChecked = _prefs.ConsentAccepted;
            ConsentAcceptBtn.IsEnabled = _prefs.ConsentAccepted;
            // Overrides the label set by UpdateConsentModalText for this opening. On first launch,
            // or before any consent this session, declining exits. Opened from the footer after
            // accepting (firstLaunch false, session flag true), it reads Close.
            ConsentDeclineBtn.Content = firstLaunch || !_hasConsentedThisSession
                ? (IsVi ? "Từ chối · thoát" : "Decline · close")
                : (IsVi ? "Đóng" : "Close");
            ShowModal(ConsentOverlay, ConsentCard);
        }

        /// <summary>
        /// IsChecked is a nullable bool, so an indeterminate (null) box counts as unticked. Both
        /// boxes must be exactly true to enable Accept.
        /// </summary>
        private void ConsentCheckChanged(object sender, RoutedEventArgs e) =>
            ConsentAcceptBtn.IsEnabled = ConsentChk1.IsChecked == true && ConsentChk2.IsChecked == true;

        /// <summary>
        /// Unlike the toggle, this always sets Vietnamese. It still saves and redraws, so the
        /// modal's own button colours update through UpdateConsentModalText.
        /// </summary>
        private void ConsentLangVi_Click(object sender, RoutedEventArgs e)
        {
            _prefs.Language = "vi";
            _prefs.Save();
            ApplyLocalizedTexts();
        }

        private void ConsentLangEn_Click(object sender, RoutedEventArgs e)
        {
            _prefs.Language = "en";
            _prefs.Save();
            ApplyLocalizedTexts();
        }

        private void ConsentDecline_Click(object sender, RoutedEventArgs e)
        {
            // Without consent this session there is nothing to return to, because scanning needs
            // consent, so declining closes the whole application.
            if (!_hasConsentedThisSession)
            {
                ExitApplication();
                return;
            }

            HideModal(ConsentOverlay, ConsentCard);
        }
        /// <summary>
        /// Order matters here. Consent is saved and the session flag is set before the modal hides,
        /// so a later opening shows Close. The scan starts only after the modal is gone, so its
        /// progress is visible behind it.
        /// </summary>
        private async void ConsentAccept_Click(object sender, RoutedEventArgs e)
        {
            _prefs.ConsentAccepted = true;
            _prefs.Save();
            _hasConsentedThisSession = true;
            HideModal(ConsentOverlay, ConsentCard);
            
            // Bắt đầu chạy PC Security Scan ngay lập tức cho người dùng thấy khi mở Launcher.
            await StartScanAndVerifyAsync();
        }

        /// <summary>
        /// With firstLaunch false, the decline label depends only on whether consent was already
        /// given this session.
        /// </summary>
        private void OpenConsentFromFooter_Click(object sender, RoutedEventArgs e) => ShowConsentModal(firstLaunch: false);

        /// <summary>
        /// Checks three gates in order: update, Discord whitelist, then server ban status. If any
        /// gate stops the run, it returns before the cancellation source or report is touched, so
        /// the previous run's state remains.
        /// </summary>
        private async Task StartScanAndVerifyAsync()
        {
            // A true result means an update blocks play, and the user may be prompted. The scan
            // does not start.
            if (await CheckUpdateGateAsync(promptIfAvailable: true))
                return;

            // 1. Kiểm tra/Xác thực Discord Whitelist trước khi chạy kiểm tra PC an ninh
            if (!await EnsureDiscordWhitelistedAsync())
                return;

            // 2. Kiểm tra trạng thái ban với server trước khi chạy kiểm tra PC
            var (banned, _) = await _api.FetchChallengeAsync(_hwid);
            // A ban is applied only when the challenge reports banned and a ban ID is present. A
            // banned result without an ID falls through to a normal scan.
            if (banned && _api.LastBanId.HasValue)
            {
                _verifiedWithServer = false;
                _serverRejected = true;
                _runtimeFlagged = true;
                ApplyBannedUiState(_api.LastBanId.Value, _api.LastBanReason);
                return;
            }
            
            // Cancels any run still in progress before replacing the token source. That run then
            // reaches its OperationCanceledException handler, where the epoch check makes it leave
            // the new run's state alone.
            _scanCts?.Cancel();
            _scanCts?.Dispose();
            _scanCts = new CancellationTokenSource();
            var ct = _scanCts.Token;

            _verifiedWithServer = false;
            _serverRejected = false;
            _runtimeFlagged = false;
            _didFullFiveMScanForSession = false;
            _lastReport = null;
            // Each run keeps its own epoch number. If _scanEpoch has moved past it by the time
            // this run is cancelled, a newer run owns the UI.
            var scanEpoch = Interlocked.Increment(ref _scanEpoch);

            var fivemRunning = FiveMService.IsFiveMRunning();
            // When FiveM is not running, no scan happens. Every check is marked Pass with a
            // waiting note, the progress bar fills, and a passed report with zero duration is
            // built and synced. _waitingForFiveM makes RefreshScanHeadlineText show "waiting for
            // FiveM" instead of "all checks passed in 0.0s".
            if (!fivemRunning)
            {
                _isScanning = false;
                _waitingForFiveM = true;
                SetDotPulsing(false);

                foreach (var item in _checkItems)
                {
                    item.Status = CheckSeverity.Pass;
                    item.Detail = IsVi ? "Chờ mở FiveM" : "Waiting for FiveM";
                }
                AnimateProgressTo(100);

                _lastReport = new FullScanReport { Passed = true, Duration = TimeSpan.Zero };
                RefreshScanHeadlineText();
                UpdateJoinButtonState();

                ServerSyncBadgeText.Text = IsVi ? "Server: Đang xác thực..." : "Server: Verifying...";
                // The server receives this placeholder report under the same cancellation token,
                // so a newer run can cut the sync short.
                await SyncReportWithServerAsync(_lastReport, ct);
                return;
            }

            // Clears the waiting state from any earlier run, so the headline shows the real scan
            // result instead of the waiting message.
            _waitingForFiveM = false;
            _isScanning = true;
            SetDotPulsing(true);
            SetRadarScanning(true);

            SetHeadline(
                "#FF85C0",
                IsVi ? "Đang kiểm tra máy tính..." : "Checking your PC...",
                IsVi ? "Đang quét phần mềm hack, injector & exe lạ (~3 giây)" : "Scanning for cheats, injectors & suspicious executables...");
            UpdateStatusBanner("#1A1424", "#A82C69", "#FF80BF",
                IsVi ? "Đang quét..." : "Scanning...",
                IsVi ? "Radar Anti-Cheat đang kiểm tra 20 module bảo mật." : "Anti-Cheat radar is inspecting 20 security modules.");

            OpenViolationsFolderBtn.Visibility = Visibility.Collapsed;
            UpdateJoinButtonState();
            
            AnimateProgressTo(0);
            ServerSyncBadgeText.Text = IsVi ? "Server: Đang kiểm tra..." : "Server: Checking...";

            // Progress<double> is created here on the UI thread, so each reported value is posted
            // back to it and AnimateProgressTo can safely touch controls.
            var progress = new Progress<double>(v => AnimateProgressTo(v));

            try
            {
                // BlockOnWarnings from configuration is handed to the scan runner, which decides
                // whether warnings fail the report. The token lets a newer run cancel this one.
                var report = await _scanRunner.RunFullScanAsync(_checkItems, progress, _config.BlockOnWarnings, ct);
                _lastReport = report;
                _isScanning = false;
                SetDotPulsing(false);
                SetRadarScanning(false);

                // Failure path: flags the runtime, disarms auto-minimise so the launcher stays
                // visible, and plays the alert sound (muted if UI sound is off). It then collects
                // findings for evidence and the server.
                if (!report.Passed)
                {
                    _runtimeFlagged = true;
                    _autoMinimizeArmed = false;
                    UiSoundService.PlayAlert(_prefs.UiSoundEnabled);

                    // Script-host and web-cheat findings are appended to the exe findings list.
                    // One merged list feeds the screenshots, the submission and the dialog.
                    var exeFindings = UnknownExeMonitor.EvaluateInitialBlockingExes(true).findings;
                    var scriptFindings = UnknownExeMonitor.EvaluateScriptHostsAndWebCheats().findings;
                    if (scriptFindings.Count > 0) exeFindings.AddRange(scriptFindings);

                    // The screenshots are taken before submitting, so both images can travel in the
                    // same verification request.
                    var (desktopB64, appB64) = await CaptureViolationEvidenceAsync(exeFindings, killFiveMFirst: false, bypassCooldown: true);
                    // The submission carries the report, HWID, the FiveM-running flag (true on
                    // this path), both screenshots and the merged findings. Verified needs a sync
                    // and acceptance, and rejected needs a sync without acceptance. A failed sync
                    // leaves both false and keeps the error.
                    var (synced, acceptedVerify, syncError) = await _api.SubmitVerificationAsync(report, _hwid, fivemRunning, ct, desktopB64, appB64, exeFindings);

                    _lastSyncError = syncError;
                    _verifiedWithServer = synced && acceptedVerify;
                    _serverRejected = synced && !acceptedVerify;

                    RefreshScanHeadlineText();
                    // Shows the ban ID when the server returned one, otherwise a
                    // blocked-and-logged note. It is coloured red either way, even if the sync
                    // itself failed.
                    ServerSyncBadgeText.Text = _api.LastBanId.HasValue 
                        ? (IsVi ? $"Server: Đã Ban (#{_api.LastBanId.Value})" : $"Server: Banned (#{_api.LastBanId.Value})") 
                        : (IsVi ? "Server: Đã chặn & ghi log" : "Server: Blocked & Logged");
                    ServerSyncBadgeText.Foreground = BrushFromHex("#F87171");
                    
                    // Both link states are read live again, since FiveM may have started or
                    // stopped during the scan.
                    UpdateFiveMLinkBadge(FiveMService.IsFiveMRunning(), FiveMService.IsFiveMGameProcessRunning());
                    UpdateJoinButtonState();
                    ShowBunnyToast(
                        IsVi ? "Phát hiện vi phạm" : "Violation Detected",
                        IsVi ? "Vui lòng kiểm tra mục cảnh báo hoặc bấm Mở thư mục." : "Inspect the alert details or click Open Folder.",
                        "#FF4567");

                    // The blocking dialog opens only when exe or script findings exist. Other
                    // failures show only in the headline and details.
                    if (exeFindings.Count > 0)
                        ShowBlockingExeDialog(exeFindings, dueToFiveMKill: false);
                }
                else
                {
                    // Pass path: records that a full FiveM scan finished this session, then
                    // updates sound, headline, join button and toast before awaiting the server
                    // sync.
                    _didFullFiveMScanForSession = true;
                    UiSoundService.PlaySuccess(_prefs.UiSoundEnabled);
                    RefreshScanHeadlineText();
                    UpdateJoinButtonState();
                    ShowBunnyToast(
                        IsVi ? "Hệ thống an toàn" : "System Secure",
                        IsVi ? "Toàn bộ 20 module bảo mật đã hoàn tất kiểm tra." : "All 20 security modules passed verification.",
                        "#35E69A");
                    await SyncReportWithServerAsync(report, ct);
                    // Starts the unknown-exe polling with this run's token, so cancelling the run
                    // through _scanCts also reaches it. It is called without await.
                    _unknownExeMonitor.PollAndReportAsync(_api, _hwid, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when a newer run or another caller cancels this one. _lastReport stays
                // null because it was cleared before the scan began. A newer run owns the state, so
                // it is left alone then.
                if (scanEpoch != Volatile.Read(ref _scanEpoch)) return;
                // Reached only when this run is still the latest. Scanning visuals are cleared and
                // the join button is re-evaluated while _lastReport is still null.
                _isScanning = false;
                SetRadarScanning(false);
                SetDotPulsing(false);
                UpdateJoinButtonState();
            }
        }

        /// <summary>
        /// Picks one state by priority: update required, no report (nothing changes), failed,
        /// waiting for FiveM, warnings, then clean. The violations-folder and join-button refresh
        /// at the end runs only for the last four states.
        /// </summary>
        private void RefreshScanHeadlineText()
        {
            // An update requirement overrides any report, even a failed one. Only the alert card
            // changes, and it returns before the headline, details or banner are touched.
            if (_updateRequired || _isUpdatingNow)
            {
                UpdateJoinButtonState();
                UpdateSecurityAlertCard("#7A4A12", "#D97706", "#FFB74D",
                    IsVi ? "Cần cập nhật" : "Update Required",
                    IsVi ? "Bấm UPDATE ở góc trên để tiếp tục" : "Click UPDATE above to continue");
                return;
            }

            // A null report means a scan is pending or was cancelled. The current headline is left
            // as it is.
            if (_lastReport is null)
                return;

            var vi = IsVi;
            // Lists failures first, then warnings. For example, 1 failure and 2 warnings give the
            // header "View 3 issue / warning details" and three bullet lines.
            var detailItems = new List<string>();
            detailItems.AddRange(_lastReport.Failures);
            detailItems.AddRange(_lastReport.Warnings);

            if (detailItems.Count > 0)
            {
                ScanDetailsHeaderText.Text = vi
                    ? $"Xem chi tiết {detailItems.Count} vấn đề / cảnh báo"
                    : $"View {detailItems.Count} issue / warning details";
                ScanDetailsBodyText.Text = string.Join("\n", detailItems.Select(d => "• " + d));
                ScanDetailsExpander.Visibility = Visibility.Visible;
            }
            else
            {
                // Collapsing also closes the expander, so a later report with details starts
                // folded.
                ScanDetailsExpander.Visibility = Visibility.Collapsed;
                ScanDetailsExpander.IsExpanded = false;
            }

            if (!_lastReport.Passed)
            {
                var headline = "#FF4567";
                var title = vi ? "Phát hiện phần mềm không hợp lệ!" : "Security check failed!";
                // The subtitle shows the full failure count but at most the first two names. For
                // example, failures A, B and C become "3 issue(s): A · B".
                SetHeadline(headline, title,
                    $"{_lastReport.Failures.Count} {(vi ? "vấn đề" : "issue(s)")}: {string.Join(" · ", _lastReport.Failures.Take(2))}");
                UpdateSecurityAlertCard("#9E1851", "#FF2D95", "#FF80BF",
                    vi ? "Cảnh báo" : "Alert",
                    vi ? "Phát hiện can thiệp · Bấm xem chi tiết" : "Violation detected · Click for details");
                UpdateStatusBanner("#2A121B", "#FF4567", "#FF4567", vi ? "Phát hiện vi phạm!" : "Violation Detected!", vi ? "Hệ thống phát hiện tệp hoặc tiến trình không hợp lệ." : "Disallowed file or process detected.");
            }
            else if (_waitingForFiveM)
            {
                // Only the placeholder passed report reaches here, so it shows a ready-and-waiting
                // state rather than a real result.
                SetHeadline("#FF80BF",
                    vi ? "Hệ thống sẵn sàng · Chờ mở FiveM" : "System Ready · Waiting for FiveM",
                    vi ? "Kiểm tra bảo mật tự động chạy khi bạn khởi động FiveM" : "Anti-cheat scan runs automatically when FiveM starts");
                UpdateSecurityAlertCard("#174636", "#1F6F52", "#35E69A",
                    vi ? "An toàn" : "Secure",
                    vi ? "Sẵn sàng bảo vệ khi mở FiveM" : "Ready to protect FiveM session");
                UpdateStatusBanner("#12231B", "#2A6B4A", "#35E69A", vi ? "Hệ thống an toàn!" : "System Secure!", vi ? "Không phát hiện phần mềm không hợp lệ. Bạn có thể vào thành phố!" : "No violations detected. You are ready to join the city!");
            }
            else if (_lastReport.Warnings.Count > 0)
            {
                // Reached only for a passed report that still has warnings, for example when
                // BlockOnWarnings did not fail the scan.
                SetHeadline("#FFB74D",
                    vi ? "Phát hiện vấn đề cần xem xét" : "Notices Require Attention",
                    vi
                        ? $"{_lastReport.Warnings.Count} lưu ý · Mở mục chi tiết bên dưới hoặc rê chuột vào thẻ"
                        : $"{_lastReport.Warnings.Count} notice(s) · Expand details below or hover tiles");
                UpdateSecurityAlertCard("#694112", "#B4690E", "#FFB74D",
                    vi ? "Cần xem xét" : "Attention",
                    vi
                        ? $"{_lastReport.Warnings.Count} cảnh báo nhẹ · Bấm để xem"
                        : $"{_lastReport.Warnings.Count} notice(s) · Click to inspect");
                UpdateStatusBanner("#291E12", "#FFB74D", "#FFB74D", vi ? "Cần xem xét" : "Attention",
                    vi
                        ? $"{_lastReport.Warnings.Count} cảnh báo nhẹ · Kiểm tra mục chi tiết ở trên."
                        : $"{_lastReport.Warnings.Count} notice(s) · Check details above.");
            }
            else
            {
                var headline = "#35E69A";
                var title = vi ? "Hệ thống an toàn" : "System Secure";
                // The count comes from _checkItems, not a fixed number. Duration is rounded to one
                // decimal, so 3.27 s shows as "3.3s".
                var subtitle = vi
                    ? $"Đã qua toàn bộ {_checkItems.Count} bước kiểm tra ({_lastReport.Duration.TotalSeconds:0.0}s)"
                    : $"All {_checkItems.Count} integrity checks passed in {_lastReport.Duration.TotalSeconds:0.0}s";
                SetHeadline(headline, title, subtitle);
                UpdateSecurityAlertCard("#174636", "#1F6F52", "#35E69A",
                    vi ? "An toàn" : "Secure",
                    vi ? "Không phát hiện can thiệp" : "No tampering detected");
                UpdateStatusBanner("#12231B", "#2A6B4A", "#35E69A", vi ? "Hệ thống an toàn!" : "System Secure!", vi ? "Không phát hiện phần mềm không hợp lệ. Bạn có thể vào thành phố!" : "No violations detected. You are ready to join the city!");
            }

            // Runs for every state that reached here, so the violations-folder button and join
            // button match the report just shown.
            RefreshViolationFolderButton();
            UpdateJoinButtonState();
        }
    }
}
