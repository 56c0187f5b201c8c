/*
 * Renders the Discord identity and whitelist state into two places, a sidebar card and a blocking
 * gate modal, and handles the gate's buttons. Identity comes from the latest status when one is
 * given, otherwise from the saved preferences, and whitelist state lives in the shared
 * _discordWhitelisted and _lastDiscordStatus fields. The click handlers update those fields and
 * the preferences, then redraw both views. A successful whitelist check closes the gate and starts
 * the scan. The file also covers hiding to the tray, restoring from it, exiting, and the headline
 * and colour helpers used by the rest of the window.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;
using Cursors = System.Windows.Input.Cursors;
using Forms = System.Windows.Forms;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;

namespace FiveMLauncherAC;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each value falls back field by field: a null status, or a status with a null field, takes
    /// that field from the saved preferences. The badge colour comes from _discordWhitelisted
    /// rather than from the status, so callers set that field before calling.
    /// </summary>
    private void UpdateDiscordSidebarCard(DiscordWhitelistStatus? status)
    {
        bool vi = IsVi;
        var id = status?.DiscordId ?? _prefs.DiscordId;
        var name = status?.DisplayName ?? _prefs.DiscordDisplayName;
        var avatar = status?.AvatarUrl ?? _prefs.DiscordAvatarUrl;

        // With no usable ID the card goes back to its unlinked look and returns early. The name,
        // tooltip and card border keep whatever they showed before.
        if (string.IsNullOrWhiteSpace(id))
        {
            DiscordDisplayNameText.Text = vi ? "Chưa liên kết Discord" : "Discord not linked";
            DiscordIdText.Text = vi ? "ID: -- · Bấm để đăng nhập" : "ID: -- · Click to login";
            DiscordWhitelistBadge.Background = BrushFromHex("#3B2A14");
            DiscordWhitelistBadge.BorderBrush = BrushFromHex("#FFB74D");
            DiscordWhitelistBadgeText.Foreground = BrushFromHex("#FFB74D");
            DiscordWhitelistBadgeText.Text = vi ? "Chờ xác thực" : "Unverified";
            DiscordAvatarCircle.Visibility = Visibility.Collapsed;
            DiscordAvatarFallback.Visibility = Visibility.Visible;
            return;
        }

        // With no display name, a short label is built from the first six characters of the ID, or
        // fewer if the ID is shorter. For example, ID 987654321 gives "User 987654".
        DiscordDisplayNameText.Text = !string.IsNullOrWhiteSpace(name) ? name : $"User {id[..Math.Min(6, id.Length)]}";
        // Extra linked IDs are counted rather than listed. With three IDs in AllDiscordIds and a
        // primary ID of 123 this reads "ID: 123 (+2)", and the tooltip lists all three.
        DiscordIdText.Text = _api.AllDiscordIds.Count > 1 ? $"ID: {id} (+{_api.AllDiscordIds.Count - 1})" : $"ID: {id}";
        DiscordProfileCard.ToolTip = _api.AllDiscordIds.Count > 1 ? $"Discord IDs: {string.Join(", ", _api.AllDiscordIds)}" : null;

        if (_discordWhitelisted)
        {
            DiscordWhitelistBadge.Background = BrushFromHex("#193A2B");
            DiscordWhitelistBadge.BorderBrush = BrushFromHex("#35E69A");
            DiscordWhitelistBadgeText.Foreground = BrushFromHex("#35E69A");
            DiscordWhitelistBadgeText.Text = vi ? "Đã có whitelist" : "Whitelisted";
            DiscordProfileCard.BorderBrush = BrushFromHex("#35E69A");
        }
        else
        {
            DiscordWhitelistBadge.Background = BrushFromHex("#3F1521");
            DiscordWhitelistBadge.BorderBrush = BrushFromHex("#FF4567");
            DiscordWhitelistBadgeText.Foreground = BrushFromHex("#FF4567");
            DiscordWhitelistBadgeText.Text = vi ? "Chưa whitelist" : "No Whitelist";
            DiscordProfileCard.BorderBrush = BrushFromHex("#FF4567");
        }

        // A malformed avatar URL makes the Uri constructor throw. The catch turns that into the
        // fallback icon instead of an error.
        if (!string.IsNullOrWhiteSpace(avatar))
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(avatar, UriKind.Absolute);
                // OnLoad reads the whole image when it is initialised, so the bitmap does not
                // depend on the source stream later.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                DiscordAvatarBrush.ImageSource = bitmap;
                DiscordAvatarCircle.Visibility = Visibility.Visible;
                DiscordAvatarFallback.Visibility = Visibility.Collapsed;
            }
            catch
            {
                DiscordAvatarCircle.Visibility = Visibility.Collapsed;
                DiscordAvatarFallback.Visibility = Visibility.Visible;
            }
        }
        else
        {
            DiscordAvatarCircle.Visibility = Visibility.Collapsed;
            DiscordAvatarFallback.Visibility = Visibility.Visible;
        }
    }

    private void ShowDiscordGateModal(DiscordWhitelistStatus? status)
    {
        bool vi = IsVi;
        var id = status?.DiscordId ?? _prefs.DiscordId;
        var name = status?.DisplayName ?? _prefs.DiscordDisplayName;
        var avatar = status?.AvatarUrl ?? _prefs.DiscordAvatarUrl;
        bool hasIdentity = !string.IsNullOrWhiteSpace(id);
        // With a status, whitelisting needs both a successful check and Whitelisted. Ok == true
        // also proves the status is not null. With no status, the cached _discordWhitelisted is
        // used instead.
        bool isWhitelisted = (status?.Ok == true && status.Whitelisted) || (status == null && _discordWhitelisted);

        // When an identity is known, the modal offers Retry and a switch-account login. Without
        // one, only a first login is offered.
        if (hasIdentity)
        {
            DiscordGateAccountBox.Visibility = Visibility.Visible;
            DiscordGateUserNameText.Text = !string.IsNullOrWhiteSpace(name) ? name : id;
            DiscordGateUserIdText.Text = $"ID: {id}";

            // Cleared first, so a missing or unreadable avatar never leaves the previous account's.
            DiscordGateAvatarBrush.ImageSource = null;
            // Any failure to build the avatar is ignored, which leaves the brush empty from the
            // step above.
            if (!string.IsNullOrWhiteSpace(avatar))
            {
                try
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri(avatar, UriKind.Absolute));
                    DiscordGateAvatarBrush.ImageSource = bitmap;
                }
                catch { }
            }

            DiscordGateRetryBtn.Visibility = Visibility.Visible;
            DiscordGateLoginBtn.Content = vi ? "Đổi tài khoản Discord" : "Switch Discord";
            
            if (isWhitelisted)
            {
                DiscordGateCard.BorderBrush = BrushFromHex("#35E69A");
                DiscordGateExitBtn.Content = vi ? "Đóng" : "Close";
                DiscordGateWebBtn.Visibility = Visibility.Collapsed;
                DiscordGateStatusText.Foreground = BrushFromHex("#35E69A");
                
                // The message depends on how access was granted: role and web approval together,
                // the role alone, or otherwise the web approval. A null status with a cached
                // whitelist also ends in the web message.
                if (status?.HasWhitelistRole == true && status?.WebApproved == true)
                {
                    DiscordGateStatusText.Text = vi 
                        ? "✓ Đã có Whitelist (Role Discord + Đã duyệt trên Web). Bạn có thể quét và vào thành phố!" 
                        : "✓ Whitelisted (Discord Role + Web Approved). You are ready to scan and join!";
                }
                else if (status?.HasWhitelistRole == true)
                {
                    DiscordGateStatusText.Text = vi 
                        ? "✓ Đã có Role Whitelist trong Discord Maple Grove. Bạn có thể quét và vào thành phố!" 
                        : "✓ Discord Whitelist Role verified. You are ready to scan and join!";
                }
                else
                {
                    DiscordGateStatusText.Text = vi 
                        ? "✓ Đã được duyệt Whitelist trên Web Maple Grove. Bạn có thể quét và vào thành phố!" 
                        : "✓ Web Whitelist verified. You are ready to scan and join!";
                }
            }
            else
            {
                DiscordGateCard.BorderBrush = BrushFromHex("#FF2D95");
                DiscordGateExitBtn.Content = vi ? "Thoát" : "Exit";
                DiscordGateWebBtn.Visibility = Visibility.Visible;
                DiscordGateStatusText.Foreground = BrushFromHex("#FF4567");
                
                // A failed check with error text is reported as a check failure, not as missing
                // whitelist. Its text names the error and points to Retry.
                if (status != null && !status.Ok && !string.IsNullOrWhiteSpace(status.Error))
                {
                    DiscordGateStatusText.Text = vi 
                        ? $"Không kiểm tra được trạng thái Whitelist ({status.Error}). Bấm Kiểm tra lại." 
                        : $"Could not verify Whitelist ({status.Error}). Click Retry Check.";
                }
                else if (status != null && !status.InGuild)
                {
                    DiscordGateStatusText.Text = vi 
                        ? "Tài khoản chưa tham gia Discord Maple Grove và chưa có Whitelist trên Web." 
                        : "Account has not joined Maple Grove Discord and has no Web Whitelist.";
                }
                else
                {
                    DiscordGateStatusText.Text = vi 
                        ? "Tài khoản chưa có Whitelist trên Discord hoặc trên Web." 
                        : "Account does not have Whitelist on Discord or Web yet.";
                }
            }
        }
        else
        {
            DiscordGateCard.BorderBrush = BrushFromHex("#FF2D95");
            DiscordGateExitBtn.Content = vi ? "Thoát" : "Exit";
            DiscordGateWebBtn.Visibility = Visibility.Visible;
            DiscordGateAccountBox.Visibility = Visibility.Collapsed;
            DiscordGateRetryBtn.Visibility = Visibility.Collapsed;
            DiscordGateLoginBtn.Content = vi ? "Đăng nhập Discord" : "Login with Discord";
            DiscordGateStatusText.Foreground = BrushFromHex("#FFB74D");
            DiscordGateStatusText.Text = vi 
                ? "Vui lòng bấm Đăng nhập Discord để xác thực danh tính và kiểm tra Whitelist." 
                : "Click Login with Discord to verify your identity and Whitelist status.";
        }

        // The scan headline is only changed when not whitelisted. A whitelisted state leaves the
        // current headline alone.
        if (!isWhitelisted)
        {
            SetHeadline("#FFB74D", vi ? "Chờ xác thực Discord & Whitelist" : "Waiting for Discord & Whitelist", 
                vi ? "Hoàn tất xác thực Discord để bắt đầu quét bảo mật" : "Complete Discord verification to start security scan");
        }

        // The modal is only animated open when it is not already showing. Repeated calls just
        // refresh its content in place.
        if (DiscordGateOverlay.Visibility != Visibility.Visible)
        {
            ShowModal(DiscordGateOverlay, DiscordGateCard);
        }
    }

    /// <summary>
    /// The cached status is shown at once, so the modal opens without waiting on the network. A
    /// fresh check then follows when a token is saved.
    /// </summary>
    private async void DiscordCard_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        ShowDiscordGateModal(_lastDiscordStatus);
        
        if (!string.IsNullOrWhiteSpace(_prefs.DiscordToken))
        {
            var res = await _discordAuth.CheckWhitelistStatusAsync(_prefs.DiscordToken!, CancellationToken.None);
            _lastDiscordStatus = res;
            _discordWhitelisted = res.Ok && res.Whitelisted;
            UpdateDiscordSidebarCard(res);
            // The user may have closed the modal while the check ran. It is only redrawn if it is
            // still open, but the sidebar is always updated.
            if (DiscordGateOverlay.Visibility == Visibility.Visible)
            {
                ShowDiscordGateModal(res);
            }
        }
    }

    private async void DiscordGateLogin_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        // Any login still in progress is cancelled and its source disposed before a new one is
        // made. That way only the latest click's token is live.
        _discordLoginCts?.Cancel();
        _discordLoginCts?.Dispose();
        _discordLoginCts = new CancellationTokenSource();

        DiscordGateLoginBtn.IsEnabled = false;
        DiscordGateStatusText.Foreground = BrushFromHex("#FF80BF");
        DiscordGateStatusText.Text = IsVi 
            ? "Đang mở trình duyệt... Vui lòng bấm Ủy quyền (Authorize) trên Discord." 
            : "Opening browser... Please authorize on Discord.";

        try
        {
            // The browser login returns both the token and a status. The result only counts as a
            // success when the token is non-empty and the status reports TokenValid.
            var (token, status) = await _discordAuth.LoginWithBrowserAsync(_discordLoginCts.Token);
            
            if (!string.IsNullOrWhiteSpace(token) && status.TokenValid)
            {
                _prefs.DiscordToken = token;
                _prefs.DiscordId = status.DiscordId;
                _prefs.DiscordDisplayName = status.DisplayName;
                _prefs.DiscordUsername = status.Username;
                _prefs.DiscordAvatarUrl = status.AvatarUrl;
                // The identity is saved to disk before the in-memory API fields are set, so a
                // restart keeps the linked account.
                _prefs.Save();

                _api.DiscordId = status.DiscordId;
                _api.DiscordUsername = status.Username;

                _lastDiscordStatus = status;
                _discordWhitelisted = status.Ok && status.Whitelisted;
                UpdateDiscordSidebarCard(status);

                if (_discordWhitelisted)
                {
                    UiSoundService.PlaySuccess(_prefs.UiSoundEnabled);
                    // The modal is hidden and the toast shown before the scan is awaited. The
                    // login button stays disabled until the scan finishes, because the finally
                    // block runs after it.
                    HideModal(DiscordGateOverlay, DiscordGateCard);
                    ShowBunnyToast(IsVi ? "Đã xác thực Whitelist" : "Whitelist Verified", 
                        $"{status.DisplayName} (ID: {status.DiscordId})", 
                        "#35E69A");
                        
                    // Tự động quét và verify vào số ngay khi đăng nhập thành công
                    await StartScanAndVerifyAsync();
                }
                else
                {
                    UiSoundService.PlayAlert(_prefs.UiSoundEnabled);
                    // A valid login without whitelist keeps the gate open and redraws it with the
                    // new identity and reason.
                    ShowDiscordGateModal(status);
                }
            }
            else
            {
                // A failed login changes only the status line. The account box and buttons from
                // the earlier view stay as they were.
                UiSoundService.PlayAlert(_prefs.UiSoundEnabled);
                DiscordGateStatusText.Foreground = BrushFromHex("#FF4567");
                DiscordGateStatusText.Text = IsVi 
                    ? $"Đăng nhập Discord chưa hoàn tất ({status.Error}). Vui lòng thử lại." 
                    : $"Discord login did not complete ({status.Error}). Please try again.";
            }
        }
        finally
        {
            DiscordGateLoginBtn.IsEnabled = true;
        }
    }

    private async void DiscordGateRetry_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        DiscordGateRetryBtn.IsEnabled = false;
        try
        {
            // RefreshDiscordStatusAsync with force true reports whether the account is now
            // whitelisted. A false result only plays the alert, leaving any visible message to
            // that method.
            if (await RefreshDiscordStatusAsync(force: true))
            {
                UiSoundService.PlaySuccess(_prefs.UiSoundEnabled);
                // The toast reads the name and ID from the preferences rather than from a status
                // object.
                ShowBunnyToast(IsVi ? "Đã xác thực Whitelist" : "Whitelist Verified", 
                    $"{_prefs.DiscordDisplayName} (ID: {_prefs.DiscordId})", 
                    "#35E69A");
                    
                // Tự động quét và verify vào số ngay khi kiểm tra lại thành công
                await StartScanAndVerifyAsync();
            }
            else
            {
                UiSoundService.PlayAlert(_prefs.UiSoundEnabled);
            }
        }
        finally
        {
            DiscordGateRetryBtn.IsEnabled = true;
        }
    }

    private void DiscordGateOpenWeb_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        try
        {
            // Trailing slashes on the configured base are trimmed first, so "/exam" is always
            // joined with a single slash.
            var url = _config.WebsiteBaseUrl.TrimEnd('/') + "/exam";
            // UseShellExecute lets the system open the URL in the default browser. Any failure is
            // swallowed, so the button simply does nothing.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    private void DiscordGateExit_Click(object sender, RoutedEventArgs e)
    {
        UiSoundService.PlayClick(_prefs.UiSoundEnabled);
        // The same button is "Close" when whitelisted and "Exit" otherwise. Without whitelist the
        // gate cannot be dismissed, and this ends the application.
        if (_discordWhitelisted)
        {
            HideModal(DiscordGateOverlay, DiscordGateCard);
        }
        else
        {
            ExitApplication();
        }
    }

    private void HideToTray(string? tipText = null)
    {
        Hide();
        // The graphics mode is switched to paused: true while hidden and back to false in
        // RestoreFromTray; the two calls are paired.
        ApplyGraphicsMode(_prefs.GraphicsMode, paused: true);

        // A balloon appears only when tray notifications are on, a tip text was given and the tray
        // icon exists. It is asked to stay for 2500 ms.
        if (_prefs.TrayNotifications && !string.IsNullOrEmpty(tipText) && _trayIcon != null)
        {
            _trayIcon.ShowBalloonTip(2500, _config.ServerName, tipText, Forms.ToolTipIcon.Info);
        }
    }

    private void RestoreFromTray()
    {
        // Show comes before setting the state to Normal, so a window that was minimised before
        // hiding comes back at its normal size.
        Show();
        WindowState = WindowState.Normal;
        ApplyGraphicsMode(_prefs.GraphicsMode, paused: false);
        Activate();
    }

    private void RestoreFromTrayAndFocus()
    {
        RestoreFromTray();
        // Turning Topmost on and back off briefly pushes the window above other applications. The
        // earlier Topmost value is then restored.
        bool wasTopmost = Topmost;
        Topmost = true;
        Activate();
        Topmost = wasTopmost;
    }

    private void ExitApplication()
    {
        // The flag is set before Close, so it is already true during the closing sequence.
        // Shutdown then ends the application.
        _isExplicitExit = true;
        Close();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Sets the coloured dot, title and subtitle of the scan headline together. Callers pass the
    /// colour as a hex string.
    /// </summary>
    private void SetHeadline(string hexColor, string title, string subtitle)
    {
        ScanHeadlineDot.Fill = BrushFromHex(hexColor);
        ScanHeadlineText.Text = title;
        ScanSubText.Text = subtitle;
    }

    private static SolidColorBrush BrushFromHex(string hex)
    {
        // An invalid colour string makes ConvertFromString throw. Every caller in this file passes
        // a fixed "#RRGGBB" literal, and each call returns a new brush.
        var color = (Color)ColorConverter.ConvertFromString(hex);
        return new SolidColorBrush(color);
    }
}
