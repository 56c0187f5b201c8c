using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC;

public partial class MainWindow : Window
{
    // The ban id the remote-flags loop last put on screen, so each ban is shown once.
    private int? _remoteBanAppliedId;

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closing the window any other way than ExitApplication asks first: tray, exit or cancel.
        if (!_isExplicitExit)
        {
            e.Cancel = true;
            if (WindowState == WindowState.Minimized)
                RestoreFromTray();
            ShowBunnyExitConfirm();
            return;
        }

        _heartbeatCts?.Cancel();
        _heartbeatCts?.Dispose();
        _heartbeatCts = null;
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        _scanCts = null;
        _fiveMPollTimer?.Stop();
        _smoothPlay.Dispose();

        _crosshairWindow?.Close();
        _crosshairWindow = null;

        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        // Clearing the field first ends the listener's loop; its pending wait dies with the
        // process.
        var activateEvent = _activateEvent;
        _activateEvent = null;
        activateEvent?.Dispose();
    }

    private void RootShell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragBorderlessWindow(e);

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragBorderlessWindow(e);

    private void DragBorderlessWindow(MouseButtonEventArgs e)
    {
        // DragMove throws when the button is no longer down by the time it runs.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void MinimizeTaskbar_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        WindowState = WindowState.Minimized;
    }

    private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        HideToTray(IsVi ? "Launcher tiếp tục bảo vệ phiên chơi ở khay hệ thống." : "Launcher stays active in the system tray.");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        ShowBunnyExitConfirm();
    }

    // ── Settings dialog ──

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        MinimiseTrayChk.IsChecked = _prefs.MinimiseToTray;
        TrayNotifyChk.IsChecked = _prefs.TrayNotifications;
        UiSoundChk.IsChecked = _prefs.UiSoundEnabled;
        HighlightGraphicsModeButtons();
        HighlightLanguageButtons();
        ShowModal(SettingsOverlay, SettingsCard);
    }

    private void SetGfxLow_Click(object sender, RoutedEventArgs e) => SetGraphicsMode("LOW");

    private void SetGfxBalanced_Click(object sender, RoutedEventArgs e) => SetGraphicsMode("BALANCED");

    private void SetGfxUltra_Click(object sender, RoutedEventArgs e) => SetGraphicsMode("ULTRA");

    private void SetGraphicsMode(string mode)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        _prefs.GraphicsMode = mode;
        _prefs.Save();
        // The dialog is open, so the window is on screen and the decoration runs.
        ApplyGraphicsMode(mode, false);
        HighlightGraphicsModeButtons();
    }

    private void HighlightGraphicsModeButtons()
    {
        // The same palette as HighlightLanguageButtons.
        var mode = (_prefs.GraphicsMode ?? "ULTRA").ToUpperInvariant();
        foreach (var (button, name) in new[] { (GfxLowBtn, "LOW"), (GfxBalancedBtn, "BALANCED"), (GfxUltraBtn, "ULTRA") })
        {
            button.Background = BrushFromHex(mode == name ? "#FF85C0" : "#251A2E");
            button.Foreground = BrushFromHex(mode == name ? "#1A101B" : "#FFF1F7");
        }
    }

    private void SetLangVi_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        _prefs.Language = "vi";
        _prefs.Save();
        ApplyLocalizedTexts();
    }

    private void SetLangEn_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        _prefs.Language = "en";
        _prefs.Save();
        ApplyLocalizedTexts();
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        _prefs.MinimiseToTray = MinimiseTrayChk.IsChecked == true;
        _prefs.TrayNotifications = TrayNotifyChk.IsChecked == true;
        _prefs.UiSoundEnabled = UiSoundChk.IsChecked == true;
        _prefs.Save();
        HideModal(SettingsOverlay, SettingsCard);
        ShowBunnyToast(IsVi ? "Đã lưu cài đặt" : "Settings saved",
            IsVi ? "Các thay đổi đã được áp dụng." : "Your changes are applied.", "#35E69A");
    }

    private void CloseSettings_Click(object sender, RoutedEventArgs e)
    {
        HideModal(SettingsOverlay, SettingsCard);
    }

    // ── Crosshair dialog and overlay ──

    private static readonly Regex _crosshairHexRegex = new(@"^#(?:[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$", RegexOptions.Compiled);

    // Style names as CrosshairOverlayWindow.RenderCrosshairToCanvas knows them.
    private (RadioButton Radio, string Style)[] CrosshairStyleRadios() => new[]
    {
        (StyleDotRadio, "Dot"), (StyleCrossRadio, "Cross"), (StyleDynamicGapRadio, "DynamicGap"),
        (StyleCircleDotRadio, "CircleDot"), (StyleDiamondRadio, "Diamond"), (StyleTacticalTRadio, "TacticalT"),
        (StyleBracketsRadio, "Brackets"), (StyleBunnyRadio, "BunnyHeart"),
    };

    private (RadioButton Radio, string Hex)[] CrosshairColorRadios() => new[]
    {
        (ColorPinkRadio, "#FF2D95"), (ColorWhiteRadio, "#FFFFFF"), (ColorMintRadio, "#35E69A"),
        (ColorSkyRadio, "#38BDF8"), (ColorGoldRadio, "#FFD700"), (ColorCrimsonRadio, "#DC143C"),
    };

    private void OpenCrosshair_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        FillCrosshairControls(_prefs.CrosshairEnabled, _prefs.CrosshairGlowEnabled, _prefs.CrosshairStyle, _prefs.CrosshairColor,
            _prefs.CrosshairScale, _prefs.CrosshairThickness, _prefs.CrosshairGap, _prefs.CrosshairOpacity);
        ShowModal(CrosshairModalOverlay, CrosshairCard);
    }

    private void FillCrosshairControls(bool enabled, bool glow, string style, string hex, double scale, double thickness, double gap, double opacity)
    {
        _suppressCrosshairEvents = true;
        try
        {
            CrosshairEnableChk.IsChecked = enabled;
            CrosshairGlowChk.IsChecked = glow;
            // An unknown style name checks no radio; the preview then draws the default dot.
            foreach (var (radio, name) in CrosshairStyleRadios())
                radio.IsChecked = name == style;
            // A colour that is no preset leaves every preset unchecked and stays in the hex box.
            foreach (var (radio, presetHex) in CrosshairColorRadios())
                radio.IsChecked = string.Equals(presetHex, hex, StringComparison.OrdinalIgnoreCase);
            ChCustomHexBox.Text = hex;
            ChSizeSlider.Value = scale;
            ChThickSlider.Value = thickness;
            ChGapSlider.Value = gap;
            ChOpacitySlider.Value = opacity;
        }
        finally
        {
            _suppressCrosshairEvents = false;
        }
        UpdateCrosshairPreview();
    }

    // The change handlers also fire while InitializeComponent sets the controls' initial values,
    // before the preferences exist; they only react once the window is loaded.
    private bool CrosshairEventsMuted => _suppressCrosshairEvents || !IsLoaded;

    private void CrosshairPreviewOption_Changed(object sender, RoutedEventArgs e)
    {
        if (CrosshairEventsMuted) return;
        UpdateCrosshairPreview();
    }

    private void CrosshairColorPreset_Changed(object sender, RoutedEventArgs e)
    {
        if (CrosshairEventsMuted) return;
        foreach (var (radio, hex) in CrosshairColorRadios())
        {
            if (ReferenceEquals(radio, sender))
                ChCustomHexBox.Text = hex;
        }
        UpdateCrosshairPreview();
    }

    private void ChCustomHexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Half-typed colours are skipped until they form a whole hex.
        if (CrosshairEventsMuted || !_crosshairHexRegex.IsMatch(ChCustomHexBox.Text.Trim())) return;
        UpdateCrosshairPreview();
    }

    private void CrosshairSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (CrosshairEventsMuted) return;
        UpdateCrosshairPreview();
    }

    /// <summary>
    /// The hex box when it holds a whole hex, otherwise the stored colour.
    /// </summary>
    private string CurrentCrosshairHex()
    {
        var text = ChCustomHexBox.Text.Trim();
        return _crosshairHexRegex.IsMatch(text) ? text : _prefs.CrosshairColor;
    }

    private string SelectedCrosshairStyle() =>
        CrosshairStyleRadios().FirstOrDefault(r => r.Radio.IsChecked == true).Style ?? "Dot";

    private void UpdateCrosshairPreview()
    {
        ChSizeValText.Text = $"{ChSizeSlider.Value:0.00}x";
        ChThickValText.Text = $"{ChThickSlider.Value:0.0}px";
        ChGapValText.Text = $"{ChGapSlider.Value:0.0}px";
        ChOpacityValText.Text = $"{ChOpacitySlider.Value * 100:0}%";

        var hex = CurrentCrosshairHex();
        var color = BrushFromHex(_crosshairHexRegex.IsMatch(hex) ? hex : "#FF2D95").Color;
        // The overlay draws on a 72 canvas; a preview canvas without a set width uses the same.
        double size = CrosshairPreviewCanvas.Width > 0 ? CrosshairPreviewCanvas.Width : 72;
        CrosshairOverlayWindow.RenderCrosshairToCanvas(CrosshairPreviewCanvas, size, SelectedCrosshairStyle(), color,
            ChSizeSlider.Value, ChThickSlider.Value, ChGapSlider.Value);
        CrosshairPreviewCanvas.Opacity = Math.Clamp(ChOpacitySlider.Value, 0.2, 1.0);

        // Glow as the overlay's ApplyStyle sets it.
        bool glow = CrosshairGlowChk.IsChecked == true;
        ChPreviewGlow.Color = color;
        ChPreviewGlow.BlurRadius = glow ? 11 : 0;
        ChPreviewGlow.Opacity = glow ? 0.92 : 0;
    }

    private void ResetCrosshair_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        // A fresh UserPreferences carries the defaults; the enable box keeps its state, so Reset
        // changes the look only.
        var d = new UserPreferences();
        FillCrosshairControls(CrosshairEnableChk.IsChecked == true, d.CrosshairGlowEnabled, d.CrosshairStyle, d.CrosshairColor,
            d.CrosshairScale, d.CrosshairThickness, d.CrosshairGap, d.CrosshairOpacity);
    }

    private void ApplyCrosshair_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        _prefs.CrosshairEnabled = CrosshairEnableChk.IsChecked == true;
        _prefs.CrosshairGlowEnabled = CrosshairGlowChk.IsChecked == true;
        _prefs.CrosshairStyle = SelectedCrosshairStyle();
        _prefs.CrosshairColor = CurrentCrosshairHex();
        _prefs.CrosshairScale = ChSizeSlider.Value;
        _prefs.CrosshairThickness = ChThickSlider.Value;
        _prefs.CrosshairGap = ChGapSlider.Value;
        _prefs.CrosshairOpacity = ChOpacitySlider.Value;
        _prefs.Save();
        SyncCrosshairWindow();
        HideModal(CrosshairModalOverlay, CrosshairCard);
        ShowBunnyToast(IsVi ? "Đã áp dụng tâm ngắm" : "Crosshair applied",
            _prefs.CrosshairEnabled ? (IsVi ? "Tâm ngắm đang hiển thị." : "The overlay is on.") : (IsVi ? "Tâm ngắm đã tắt." : "The overlay is off."),
            "#35E69A");
    }

    private void CloseCrosshair_Click(object sender, RoutedEventArgs e)
    {
        HideModal(CrosshairModalOverlay, CrosshairCard);
    }

    private void SyncCrosshairWindow()
    {
        if (!_prefs.CrosshairEnabled)
        {
            _crosshairWindow?.Hide();
            return;
        }

        // One overlay window lives for the session; it has no owner, so it stays up while the
        // launcher sits in the tray.
        _crosshairWindow ??= new CrosshairOverlayWindow();
        _crosshairWindow.Show();
        _crosshairWindow.ApplyStyle(_prefs.CrosshairStyle, _prefs.CrosshairColor, _prefs.CrosshairGlowEnabled,
            _prefs.CrosshairScale, _prefs.CrosshairThickness, _prefs.CrosshairGap, _prefs.CrosshairOpacity);
    }

    // ── Stats dialog ──

    private void OpenStats_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        bool vi = IsVi;
        var (reachable, players, maxSlots, serverName) = _lastCityStatus;
        // Online as UpdateCityStatusCard reads it: reachable with a player count.
        StatServerValueText.Text = reachable && players.HasValue
            ? $"{(vi ? "Đang hoạt động" : "Online")} · {(string.IsNullOrWhiteSpace(serverName) ? _config.CityName : serverName)}"
            : (vi ? "Không có dữ liệu" : "No data");
        StatPlayersValueText.Text = players.HasValue ? $"{players.Value} / {(maxSlots is int slots && slots > 0 ? slots.ToString() : "--")}" : "-- / --";
        // The waiting-for-FiveM report has no duration; it shows as no scan yet.
        StatScanDurationText.Text = _lastReport is { Duration.TotalSeconds: > 0 } report ? $"{report.Duration.TotalSeconds:0.0}s" : "--";

        int pass = _checkItems.Count(i => i.Status == CheckSeverity.Pass);
        int warn = _checkItems.Count(i => i.Status == CheckSeverity.Warning);
        int fail = _checkItems.Count(i => i.Status == CheckSeverity.Fail);
        StatModulesSummaryText.Text = vi
            ? $"{pass} đạt · {warn} cảnh báo · {fail} lỗi"
            : $"{pass} passed · {warn} warning(s) · {fail} failed";

        StatSessionText.Text = $"Session: {_api.SessionId}";
        // The same mask as the footer.
        StatHwidText.Text = $"HWID: {(_hwid.Length >= 8 ? _hwid.Substring(0, 6) + "****" : "******")}";
        ShowModal(StatsOverlay, StatsCard);
    }

    private void CloseStats_Click(object sender, RoutedEventArgs e)
    {
        HideModal(StatsOverlay, StatsCard);
    }

    // ── Tools and help ──

    private async void SmoothPcSettings_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        bool vi = IsVi;
        // FiveM holds its cache files open while it runs.
        if (FiveMService.IsFiveMRunning())
        {
            ShowBunnyNotice(vi ? "FiveM đang chạy" : "FiveM is running",
                vi ? "Hãy tắt FiveM (hoặc bấm Đóng FiveM) rồi dọn cache lại." : "Close FiveM (or use Kill FiveM) first, then clear the cache again.",
                "⚠", "#FBBF24");
            return;
        }

        ToolCacheBtn.IsEnabled = false;
        var (cleared, failed) = await Task.Run(ClearFiveMCacheFolders);
        ToolCacheBtn.IsEnabled = true;

        if (cleared.Count == 0 && failed.Count == 0)
        {
            ShowBunnyNotice(vi ? "Không có cache để dọn" : "Nothing to clear",
                vi ? "Không tìm thấy thư mục cache của FiveM." : "No FiveM cache folders were found.", "♡", "#FF85C0");
            return;
        }
        var message = cleared.Count > 0 ? (vi ? "Đã xoá:\n• " : "Cleared:\n• ") + string.Join("\n• ", cleared) : "";
        if (failed.Count > 0)
            message += (message.Length > 0 ? "\n\n" : "") + (vi ? "Không xoá được:\n• " : "Could not clear:\n• ") + string.Join("\n• ", failed);
        ShowBunnyNotice(vi ? "Dọn cache FiveM" : "FiveM cache", message,
            failed.Count == 0 ? "✓" : "⚠", failed.Count == 0 ? "#35E69A" : "#FBBF24");
    }

    private static (List<string> Cleared, List<string> Failed) ClearFiveMCacheFolders()
    {
        var cleared = new List<string>();
        var failed = new List<string>();
        foreach (var root in FiveMService.GetKnownFiveMRoots())
        {
            // The data folder sits in the root itself or, in the default install, in FiveM.app.
            foreach (var baseDir in new[] { root, Path.Combine(root, "FiveM.app") })
            {
                foreach (var sub in new[] { @"data\cache", @"data\server-cache", @"data\server-cache-priv" })
                {
                    var dir = Path.Combine(baseDir, sub);
                    if (!Directory.Exists(dir)) continue;
                    try
                    {
                        Directory.Delete(dir, recursive: true);
                        cleared.Add(dir);
                    }
                    catch
                    {
                        failed.Add(dir);
                    }
                }
            }
        }
        return (cleared, failed);
    }

    private async void ResetNetwork_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        bool vi = IsVi;
        ToolNetBtn.IsEnabled = false;
        // The launcher runs elevated, which netsh needs for the two resets.
        var commands = new[] { ("ipconfig", "/flushdns"), ("netsh", "winsock reset"), ("netsh", "int ip reset") };
        var failed = await Task.Run(() => commands.Where(c => RunHiddenCommand(c.Item1, c.Item2) != 0).Select(c => $"{c.Item1} {c.Item2}").ToList());
        ToolNetBtn.IsEnabled = true;

        if (failed.Count == 0)
            ShowBunnyNotice(vi ? "Đã reset mạng" : "Network reset",
                vi ? "Đã xoá DNS cache, reset Winsock và TCP/IP.\nHãy khởi động lại máy để hoàn tất." : "DNS cache flushed, Winsock and TCP/IP reset.\nRestart your PC to finish.",
                "✓", "#35E69A");
        else
            ShowBunnyNotice(vi ? "Reset mạng chưa hoàn tất" : "Network reset incomplete",
                (vi ? "Lệnh bị lỗi:\n• " : "Failed commands:\n• ") + string.Join("\n• ", failed) +
                (vi ? "\n\nHãy khởi động lại máy để áp dụng phần đã reset." : "\n\nRestart your PC to apply what was reset."),
                "⚠", "#FBBF24");
    }

    private async void RestoreLogging_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        bool vi = IsVi;
        ToolLogBtn.IsEnabled = false;
        var (changes, errors) = await Task.Run(() => RestoreWindowsLogging(vi));
        ToolLogBtn.IsEnabled = true;

        var message = changes.Count > 0
            ? "• " + string.Join("\n• ", changes)
            : (vi ? "Windows logging đang bật sẵn, không cần thay đổi." : "Windows logging is already on; nothing changed.");
        if (errors.Count > 0)
            message += "\n\n" + (vi ? "Lỗi:\n• " : "Errors:\n• ") + string.Join("\n• ", errors);
        ShowBunnyNotice(vi ? "Khôi phục Windows logging" : "Restore Windows logging", message,
            errors.Count == 0 ? "✓" : "⚠", errors.Count == 0 ? "#35E69A" : "#FBBF24");
    }

    /// <summary>
    /// Undoes what TraceWipingCheck flags: the EventLog service disabled and the Prefetcher off.
    /// </summary>
    private static (List<string> Changes, List<string> Errors) RestoreWindowsLogging(bool vi)
    {
        var changes = new List<string>();
        var errors = new List<string>();
        try
        {
            using var evKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EventLog", writable: true);
            if (evKey != null && Convert.ToInt32(evKey.GetValue("Start") ?? 2) != 2)
            {
                // sc config also tells the service manager, which would otherwise refuse to start
                // a service it still holds as disabled; the registry write is the fallback that
                // takes effect after a restart.
                if (RunHiddenCommand("sc", "config EventLog start= auto") != 0)
                    evKey.SetValue("Start", 2, RegistryValueKind.DWord);
                changes.Add(vi ? "Dịch vụ EventLog: tự khởi động (Automatic)" : "EventLog service: start type Automatic");
            }
        }
        catch (Exception ex) { errors.Add("EventLog: " + ex.Message); }

        // 0 started it, 1056 means it was already running.
        int started = RunHiddenCommand("sc", "start EventLog");
        if (started == 0)
            changes.Add(vi ? "Dịch vụ EventLog: đã khởi động" : "EventLog service: started");
        else if (started != 1056)
            errors.Add($"sc start EventLog: {started}");

        try
        {
            using var prefetchKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters", writable: true);
            if (prefetchKey != null && Convert.ToInt32(prefetchKey.GetValue("EnablePrefetcher") ?? 3) == 0)
            {
                prefetchKey.SetValue("EnablePrefetcher", 3, RegistryValueKind.DWord);
                changes.Add(vi ? "Prefetcher: đã bật lại" : "Prefetcher: turned back on");
            }
        }
        catch (Exception ex) { errors.Add("Prefetcher: " + ex.Message); }

        return (changes, errors);
    }

    /// <summary>
    /// Runs a system command without a window and returns its exit code, or -1 when it could not
    /// start or did not finish within 30 seconds.
    /// </summary>
    private static int RunHiddenCommand(string fileName, string arguments)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (p == null || !p.WaitForExit(30000)) return -1;
            return p.ExitCode;
        }
        catch
        {
            return -1;
        }
    }

    private void KillFiveM_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        FiveMService.KillFiveM();
        UpdateFiveMLinkBadge(FiveMService.IsFiveMRunning(), FiveMService.IsFiveMGameProcessRunning());
        UpdateJoinButtonState();
        ShowBunnyToast(IsVi ? "Đã đóng FiveM" : "FiveM closed",
            IsVi ? "Toàn bộ tiến trình FiveM đã được tắt." : "All FiveM processes were ended.", "#35E69A");
    }

    private void HowToUse_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        ShowBunnyNotice(IsVi ? "Hướng dẫn sử dụng" : "How to use",
            IsVi
                ? "1. Đọc và đồng ý mục Quyền riêng tư, Launcher sẽ kiểm tra máy (~5–10 giây).\n" +
                  "2. Đăng nhập Discord: tài khoản cần có Whitelist (Role trong Discord hoặc duyệt trên Web).\n" +
                  "3. Khi hệ thống an toàn, bấm VÀO THÀNH PHỐ để mở FiveM và kết nối.\n" +
                  "4. Để Launcher chạy dưới khay hệ thống trong lúc chơi, đừng tắt hẳn."
                : "1. Read and accept Privacy & Checks; the Launcher checks your PC (~5–10 seconds).\n" +
                  "2. Log in with Discord: the account needs Whitelist (Discord role or Web approval).\n" +
                  "3. Once the system is secure, click JOIN CITY to open FiveM and connect.\n" +
                  "4. Keep the Launcher running in the system tray while you play; don't exit it.",
            "♡", "#FF85C0");
    }

    // ── Discord whitelist gate and remote flags ──

    /// <summary>
    /// Checks the stored token, or without a usable one the local Discord client, stores the
    /// identity found and returns whether the account is whitelisted. Without force, a status
    /// already held is reused.
    /// </summary>
    private async Task<bool> RefreshDiscordStatusAsync(bool force)
    {
        if (!force && _lastDiscordStatus != null)
            return _discordWhitelisted;

        DiscordWhitelistStatus? status = null;
        if (!string.IsNullOrWhiteSpace(_prefs.DiscordToken))
        {
            status = await _discordAuth.CheckWhitelistStatusAsync(_prefs.DiscordToken, CancellationToken.None);
            if (status.Error == "invalid_token")
            {
                _prefs.DiscordToken = "";
                status = null;
            }
        }

        if (status == null)
        {
            var (_, token, localStatus, ids) = await _discordAuth.TryDetectAndCheckLocalDiscordAsync(CancellationToken.None);
            if (ids.Count > 0)
                _api.AllDiscordIds = ids;
            if (!string.IsNullOrWhiteSpace(token))
                _prefs.DiscordToken = token;
            status = localStatus;
        }

        if (!string.IsNullOrWhiteSpace(status.DiscordId))
        {
            _prefs.DiscordId = status.DiscordId;
            _prefs.DiscordDisplayName = status.DisplayName ?? "";
            _prefs.DiscordUsername = status.Username ?? "";
            _prefs.DiscordAvatarUrl = status.AvatarUrl ?? "";
            _api.DiscordId = status.DiscordId;
            _api.DiscordUsername = status.Username;
        }
        else
        {
            // A failed check carries no identity; the stored one stays on the card and the gate,
            // so the gate still offers Retry.
            status = status with
            {
                DiscordId = _prefs.DiscordId,
                Username = _prefs.DiscordUsername,
                DisplayName = _prefs.DiscordDisplayName,
                AvatarUrl = _prefs.DiscordAvatarUrl
            };
        }
        _prefs.Save();

        _lastDiscordStatus = status;
        _discordWhitelisted = status.Ok && status.Whitelisted;
        if (_discordWhitelisted)
            HideModal(DiscordGateOverlay, DiscordGateCard);
        UpdateDiscordSidebarCard(status);
        UpdateJoinButtonState();
        return _discordWhitelisted;
    }

    /// <summary>
    /// The scan's Discord gate: false shows the gate, and the scan waits for login or Retry.
    /// </summary>
    private async Task<bool> EnsureDiscordWhitelistedAsync()
    {
        if (_discordWhitelisted || await RefreshDiscordStatusAsync(false))
            return true;

        ShowDiscordGateModal(_lastDiscordStatus);
        return false;
    }

    /// <summary>
    /// Runs on the heartbeat's pool thread: UI changes go through the Dispatcher.
    /// </summary>
    private async Task CheckAndSyncRemoteFlagsAsync(string localHash, CancellationToken ct)
    {
        // The ban probe sends the hwid and Discord id, so it waits for the player's consent.
        if (_hasConsentedThisSession)
        {
            var (banned, _) = await _api.FetchChallengeAsync(_hwid);
            var banId = _api.LastBanId;
            if (banned && banId.HasValue && banId != _remoteBanAppliedId)
            {
                _remoteBanAppliedId = banId;
                Dispatcher.Invoke(() => ApplyBannedUiState(banId.Value, _api.LastBanReason));
            }
        }

        // The same rule as CheckUpdateAvailabilityAsync: only a whole hash on both sides, with
        // auto-update on, can call for an update.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var info = await SelfUpdaterService.FetchHealthUpdateInfoAsync(http, _config.ApiBaseUrl, ct);
        if (info is { AutoUpdateEnabled: true } && info.LatestClientHash.Length == 64 && localHash.Length == 64
            && !string.Equals(info.LatestClientHash, localHash, StringComparison.OrdinalIgnoreCase) && !_updateRequired)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateUpdateButtonBadge(true);
                UpdateJoinButtonState();
            });
        }
    }
}
