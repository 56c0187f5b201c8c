/*
 * Drives the launcher window's decorative motion and status visuals: looping storyboard-style
 * animations, a pool of drifting particles moved by a timer, and a mouse-driven parallax offset
 * that the timer eases toward. StartDecorativeLoops starts the animations, builds the particle
 * pool and starts the shared timer. DecorAnimTimer_Tick then moves particles and parallax layers
 * on each tick, reading the graphics mode from preferences each time, while the mouse handlers
 * only set target offsets. The remaining methods turn launcher state flags into the toast, the
 * security alert card, the FiveM link badge and the join button's enabled state, caption and
 * subtitle Tag.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using Microsoft.Win32;
using System.Web;
using WpfGrid   = System.Windows.Controls.Grid;
using WpfBinding = System.Windows.Data.Binding;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;

namespace FiveMLauncherAC;

public partial class MainWindow
{
    private void StartDecorativeLoops(string mode) 
    {
        var floatAnim = new DoubleAnimation(-5.0, 5.0, TimeSpan.FromSeconds(2.5)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        // Each timeline is capped at the current UI frame rate so the looping animations do not
        // render faster than the chosen graphics setting.
        Timeline.SetDesiredFrameRate(floatAnim, _currentUiFps);
        MascotFloatTransform.BeginAnimation(TranslateTransform.YProperty, floatAnim);

        var rotAnim = new DoubleAnimation(0.0, 360.0, TimeSpan.FromSeconds(24.0)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(rotAnim, _currentUiFps);
        MascotRingRotate.BeginAnimation(RotateTransform.AngleProperty, rotAnim);

        var shineAnim = new DoubleAnimation(-140.0, 1020.0, TimeSpan.FromSeconds(2.8)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(shineAnim, _currentUiFps);
        ProgressShineTransform.BeginAnimation(TranslateTransform.XProperty, shineAnim);

        var btnShineAnim = new DoubleAnimation(-120.0, 380.0, TimeSpan.FromSeconds(3.2)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(btnShineAnim, _currentUiFps);

        // Forcing the template to apply first makes sure the named template part exists, so
        // FindName can find the shine transform; if it is still not found, the button simply gets
        // no shine.
        JoinServerButton.ApplyTemplate();
        if (JoinServerButton.Template?.FindName("JoinShineTransform", JoinServerButton) is TranslateTransform joinShineTt)
        {
            joinShineTt.BeginAnimation(TranslateTransform.XProperty, btnShineAnim);
        }

        if (mode == "ULTRA") 
        {
            // Scale and fade share the 1.8 second duration, so the ring grows from 1.0 to 1.08
            // while fading from 0.55 to 0, giving one pulse per cycle.
            var ringAnim = new DoubleAnimation(1.0, 1.08, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var ringFadeAnim = new DoubleAnimation(0.55, 0.0, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            JoinRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, ringAnim);
            JoinRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, ringAnim);
            JoinEnergyRing.BeginAnimation(UIElement.OpacityProperty, ringFadeAnim);
        }
        else 
        {
            // Clearing the animation with null is needed first, because a running animation would
            // override the local Opacity value set on the next line.
            JoinEnergyRing.BeginAnimation(UIElement.OpacityProperty, null);
            JoinEnergyRing.Opacity = 0;
        }

        // ULTRA uses 20 particles and every other mode uses 9; EnsureParticlePool only rebuilds
        // when this count changes.
        int count = mode == "ULTRA" ? 20 : 9;
        EnsureParticlePool(count);

        // The timer and its Tick handler are created once, so repeated calls only change the
        // interval and restart it without stacking handlers.
        if (_decorAnimTimer == null) 
        {
            _decorAnimTimer = new DispatcherTimer(DispatcherPriority.Render);
            _decorAnimTimer.Tick += DecorAnimTimer_Tick;
        }
        // At 33 ms ULTRA ticks about 30 times a second, and at 50 ms other modes tick 20 times a
        // second.
        _decorAnimTimer.Interval = TimeSpan.FromMilliseconds(mode == "ULTRA" ? 33 : 50);
        _decorAnimTimer.Start();
    }

    private void EnsureParticlePool(int count) 
    {
        // When the pool already has the requested size, the existing particles and their positions
        // are kept.
        if (_particles.Count == count) return;
        AmbientParticleCanvas.Children.Clear();
        _particles.Clear();

        // One parsed geometry is shared by every path particle in the pool.
        var geometry = Geometry.Parse("M8,0 C13,4 13,12 8,16 C3,12 3,4 8,0 Z");

        const double spawnMaxX = 1440;
        const double spawnMaxY = 900;
        for (var i = 0; i < count; i++) 
        {
            // Every third index (0, 3, 6, ...) becomes a small dot and the rest become rotating
            // shapes; 9 particles give 3 dots and 6 shapes, and 20 give 7 dots and 13 shapes.
            var isPath = i % 3 != 0;
            UIElement el;
            RotateTransform? rot = null;

            if (isPath) 
            {
                // Only shape particles keep a RotateTransform, and the tick uses a non-null Rotate
                // to decide whether to spin a particle.
                rot = new RotateTransform(_rng.Next(0, 360));
                el = new System.Windows.Shapes.Path
                {
                    Data = geometry,
                    Width = _rng.Next(10, 16),
                    Height = _rng.Next(10, 16),
                    Stretch = Stretch.Uniform,
                    Fill = BrushFromHex(i % 2 == 0 ? "#FF80BF" : "#FF2D95"),
                    Opacity = 0.25 + (_rng.NextDouble() * 0.35),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = rot
                };
            }
            else 
            {
                // Random.Next excludes its upper bound, so dot diameters are 3 to 5 and shape
                // sizes 10 to 15.
                var d = _rng.Next(3, 6);
                el = new Ellipse
                {
                    Width = d,
                    Height = d,
                    Fill = BrushFromHex("#FFB8DD"),
                    Opacity = 0.2 + (_rng.NextDouble() * 0.35)
                };
            }

            var x = _rng.NextDouble() * spawnMaxX;
            var y = _rng.NextDouble() * spawnMaxY;
            Canvas.SetLeft(el, x);
            Canvas.SetTop(el, y);
            AmbientParticleCanvas.Children.Add(el);

            // DriftX falls in about -0.245 to 0.455 per tick, so most particles drift right;
            // SpeedY is 0.55 to 1.7 pixels per tick and Spin is -1.1 to 1.1 degrees per tick.
            _particles.Add(new AmbientParticle
            {
                Element = el,
                X = x,
                Y = y,
                SpeedY = 0.55 + (_rng.NextDouble() * 1.15),
                DriftX = (_rng.NextDouble() - 0.35) * 0.7,
                Phase = _rng.NextDouble() * Math.PI * 2,
                Angle = _rng.Next(0, 360),
                Spin = (_rng.NextDouble() - 0.5) * 2.2,
                Rotate = rot
            });
        }
    }

    private void DecorAnimTimer_Tick(object? sender, EventArgs e) 
    {
        // The timer keeps running while paused or in LOW mode, but nothing moves because these
        // checks return before any update.
        if (_decorPaused) return;
        var mode = (_prefs.GraphicsMode ?? "ULTRA").ToUpperInvariant();
        if (mode == "LOW") return;

        if (mode == "ULTRA") 
        {
            const double parallaxSmoothing = 0.10;
            // Each tick closes 10% of the gap to the target, so with a target of 8 and current 0
            // the offset goes 0.8, then 1.52, and settles smoothly.
            _currentParallaxX += (_targetParallaxX - _currentParallaxX) * parallaxSmoothing;
            _currentParallaxY += (_targetParallaxY - _currentParallaxY) * parallaxSmoothing;
            ParallaxTransform1.X = _currentParallaxX;
            ParallaxTransform1.Y = _currentParallaxY;
            // The second layer moves 1.6 times as far as the first, so the two layers shift by
            // different amounts.
            ParallaxTransform2.X = _currentParallaxX * 1.6;
            ParallaxTransform2.Y = _currentParallaxY * 1.6;
        }

        const double maxY = 920;
        const double minY = -20;
        const double maxXRight = 1460;
        const double minXLeft = -20;

        for (var i = 0; i < _particles.Count; i++) 
        {
            var p = _particles[i];
            p.Phase += 0.04;
            p.Y += p.SpeedY;
            p.X += p.DriftX + Math.Sin(p.Phase) * 0.45;

            // A particle that falls below 920 restarts just above the top at a new random X, so
            // the stream appears endless.
            if (p.Y > maxY) 
            {
                p.Y = minY;
                p.X = _rng.NextDouble() * 1440;
            }
            // Horizontal wrapping moves a particle past -20 to 1450 and past 1460 to -15, just
            // inside the opposite edge.
            if (p.X < minXLeft) p.X = maxXRight - 10;
            if (p.X > maxXRight) p.X = minXLeft + 5;

            Canvas.SetLeft(p.Element, p.X);
            Canvas.SetTop(p.Element, p.Y);

            if (p.Rotate != null) 
            {
                // With a negative Spin the C# remainder can produce negative angles, which
                // RotateTransform accepts as a rotation the other way.
                p.Angle = (p.Angle + p.Spin) % 360;
                p.Rotate.Angle = p.Angle;
            }
        }
    }

    private void RootShell_MouseMove(object? sender, MouseEventArgs e) 
    {
        if (_decorPaused) return;
        // Only ULTRA tracks the mouse, which matches the tick applying parallax only in ULTRA.
        if ((_prefs.GraphicsMode ?? "ULTRA").ToUpperInvariant() != "ULTRA") return;

        const double parallaxX = 16;
        const double parallaxY = 12;

        var p = e.GetPosition(RootShell);
        // The position is turned into an offset from the middle of a 1440 by 900 area; a cursor at
        // (1440, 900) gives dx = dy = 0.5 and targets of -8 and -6, moving the layers against the
        // cursor.
        var dx = (p.X / 1440.0) - 0.5;
        var dy = (p.Y / 900.0) - 0.5;
        _targetParallaxX = -dx * parallaxX;
        _targetParallaxY = -dy * parallaxY;
    }

    private void RootShell_MouseLeave(object? sender, MouseEventArgs e) 
    {
        // Only the targets are reset, so the tick eases the layers back to centre instead of
        // snapping them.
        _targetParallaxX = 0;
        _targetParallaxY = 0;
    }

    private void ShowBunnyToast(string title, string message, string accentHex = "#FF2D95") 
    {
        ToastTitleText.Text = title;
        ToastSubText.Text = message;
        ToastAccentBar.Background = BrushFromHex(accentHex);
        BunnyToastBorder.BorderBrush = BrushFromHex(accentHex);

        BunnyToastBorder.Visibility = Visibility.Visible;
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        BunnyToastBorder.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = easing });
        ToastSlideTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(30, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = easing });

        // Each new toast stops the previous hide timer and starts a fresh 3.6 second one, so rapid
        // toasts stay visible until 3.6 seconds after the last one.
        _toastHideTimer?.Stop();
        _toastHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.6) };
        _toastHideTimer.Tick += (_, _) => 
        {
            // Stopping inside the handler makes the timer fire only once per toast.
            _toastHideTimer?.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            fadeOut.Completed += (_, _) => BunnyToastBorder.Visibility = Visibility.Collapsed;
            BunnyToastBorder.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        _toastHideTimer.Start();
    }

    private void UpdateSecurityAlertCard(string bgFrom, string bgTo, string borderHex, string title, string sub) 
    {
        SecurityAlertBorder.BorderBrush = BrushFromHex(borderHex);
        // A gradient angle of 0 runs the two colours left to right; ColorConverter throws on a
        // string it cannot parse instead of falling back.
        SecurityAlertBorder.Background = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(bgFrom),
            (Color)ColorConverter.ConvertFromString(bgTo), 0);
        AlertGlowBg.Background = BrushFromHex(bgTo);
        AlertGlowEffect.Color = (Color)ColorConverter.ConvertFromString(borderHex);

        SecurityAlertTitleText.Text = title;
        SecurityAlertSubText.Text = sub;
    }

    private void SecurityAlertCard_Click(object sender, RoutedEventArgs e) 
    {
        // Blocking executables take priority and open their modal; report details are shown only
        // when there are none.
        if (_currentBlockingFindings.Count > 0) 
        {
            ShowModal(BlockingExeOverlay, BlockingExeCard);
            return;
        }
        if (_lastReport != null && (_lastReport.Failures.Count > 0 || _lastReport.Warnings.Count > 0)) 
        {
            // Failures come before warnings and at most 10 are listed; string.Join puts the bullet
            // only between items, so the first line has none.
            var items = _lastReport.Failures.Concat(_lastReport.Warnings).Take(10);
            ShowBunnyNotice(SecurityAlertTitleText.Text, string.Join("\n• ", items),
                "!", _lastReport.Failures.Count > 0 ? "#FF4567" : "#FFB74D");
            return;
        }
        ShowBunnyNotice(SecurityAlertTitleText.Text, SecurityAlertSubText.Text, "✓", "#35E69A");
    }

    private void UpdateFiveMLinkBadge(bool fivemRunning, bool gameRunning) 
    {
        var vi = IsVi;
        // Game state wins over client state: being in game shows green even if the client check is
        // also true.
        if (_inGameServer || gameRunning) 
        {
            FiveMLinkDot.Fill = BrushFromHex("#34D399"); // Green status dot
            FiveMLinkText.Text = vi ? "Đã liên kết FiveM · Đang trong game ♡" : "Linked to FiveM · In Game ♡";

            // Auto-minimise happens once per FiveM session: both flags are changed before hiding,
            // and this method does not set _autoMinimizeArmed back to true.
            if (_prefs.MinimiseToTray && _autoMinimizeArmed && !_isScanning && _verifiedWithServer && !_minimizedForCurrentFiveMSession && IsVisible) 
            {
                _minimizedForCurrentFiveMSession = true;
                _autoMinimizeArmed = false;
                HideToTray(vi
                    ? "Đã liên kết FiveM! Bunny Launcher đang chạy ngầm dưới khay hệ thống."
                    : "Linked to FiveM! Bunny Launcher is running in the system tray.");
            }
            return;
        }

        if (fivemRunning) 
        {
            FiveMLinkDot.Fill = BrushFromHex("#60A5FA");
            FiveMLinkText.Text = vi ? "Đã bật FiveM · Đang chờ vào game" : "FiveM Client detected · Waiting for game";
            return;
        }

        // The per-session flag is cleared only when neither the client nor the game runs, so
        // returning from the game to the client alone does not allow a second auto-minimise.
        _minimizedForCurrentFiveMSession = false;
        FiveMLinkDot.Fill = BrushFromHex("#FBBF24"); // Orange status dot
        FiveMLinkText.Text = vi ? "Chưa liên kết với FiveM" : "Not linked to the game yet";
    }

    private void UpdateJoinButtonState() 
    {
        // The checks run in a fixed priority order and the first match wins, so a banned player
        // whose report also failed sees BANNED, not Blocked.
        var vi = IsVi;
        if (_isScanning) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Đang quét..." : "Checking...";
            // Tag holds the subtitle shown on the button: the connect endpoint in neutral states,
            // or the reason the button is disabled.
            JoinServerButton.Tag = _config.FiveMConnectEndpoint;
            return;
        }
        if (!_hasConsentedThisSession) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Chờ xác nhận..." : "Waiting...";
            JoinServerButton.Tag = _config.FiveMConnectEndpoint;
            return;
        }

        if (_isUpdatingNow) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Đang Update..." : "Updating...";
            JoinServerButton.Tag = vi ? "Vui lòng chờ..." : "Please wait...";
            return;
        }

        if (_updateRequired) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "⬆ Cần Update" : "⬆ Update Req";
            JoinServerButton.Tag = vi ? "Bấm UPDATE ở góc trên" : "Click UPDATE above";
            return;
        }

        if (!_discordWhitelisted) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Chờ Whitelist" : "Need Whitelist";
            JoinServerButton.Tag = vi ? "Xác thực Discord để mở khoá" : "Verify Discord to unlock";
            return;
        }
        if (_api.LastBanId.HasValue) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "ĐÃ BỊ BAN" : "BANNED";
            JoinServerButton.Tag = $"BanId: {_api.LastBanId.Value}";
            return;
        }
        if (_runtimeFlagged) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Cảnh báo" : "Flagged";
            JoinServerButton.Tag = vi ? "Phát hiện can thiệp" : "Violation detected";
            return;
        }
        if (_lastReport == null || !_lastReport.Passed) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Bị chặn" : "Blocked";
            JoinServerButton.Tag = vi ? "Tắt tool lạ & Quét lại" : "Fix issues & Re-Scan";
            return;
        }
        if (_serverRejected) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Bị chặn" : "Blocked";
            // The last sync error from the server is shown when there is one, otherwise a generic
            // rejection text.
            JoinServerButton.Tag = string.IsNullOrEmpty(_lastSyncError) ? (vi ? "Server từ chối" : "Rejected") : _lastSyncError;
            return;
        }
        // Either the session flag or a live process check counts as in game, so a game started
        // outside this join flow also disables the button.
        if (_inGameServer || FiveMService.IsFiveMGameProcessRunning()) 
        {
            JoinServerButton.IsEnabled = false;
            JoinServerButton.Content = vi ? "Đang trong game" : "In Game";
            JoinServerButton.Tag = vi ? "Đang bảo vệ phiên chơi ♡" : "Session protected ♡";
            return;
        }

        JoinServerButton.IsEnabled = true;
        JoinServerButton.Content = vi ? "VÀO THÀNH PHỐ" : "JOIN CITY";
        JoinServerButton.Tag = _config.FiveMConnectEndpoint;
    }

    /// <summary>
    /// Read from preferences on every access; methods copy it into a local so one update uses a
    /// single language throughout.
    /// </summary>
    private bool IsVi => _prefs.IsVietnamese();
}
