/*
 * Builds the launcher's main window. The constructor loads the config and user preferences, forces
 * the LOW graphics mode with UI effects off, creates the server API client and Discord auth,
 * restores any saved Discord identity, fills the header and footer text, and binds the scan check
 * items to the grid. Once the window is loaded, the Loaded handler calls the start methods for
 * activation listening, game polling, heartbeat, player count and update watching, checks the
 * update gate, refreshes Discord status and opens the consent modal. A tray icon offers restore,
 * re-scan, crosshair toggle and exit. The boolean fields hold session state shared by these
 * handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FiveMLauncherAC.Config;
using FiveMLauncherAC.Engine;
using FiveMLauncherAC.Models;
using FiveMLauncherAC.Services;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Thickness = System.Windows.Thickness;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Slider = System.Windows.Controls.Slider;

namespace FiveMLauncherAC;

public partial class MainWindow : Window
{
    private readonly AppConfig _config;
    private readonly UserPreferences _prefs;
    private readonly ScanRunner _scanRunner = new();
    private readonly ServerApiClient _api;
    private readonly DiscordAuthService _discordAuth;
    private readonly SmoothPlayService _smoothPlay = new();
    private readonly UnknownExeMonitor _unknownExeMonitor = new();
    private readonly IReadOnlyList<CheckItemModel> _checkItems;
    private List<UnknownExeFinding> _currentBlockingFindings = new();
    private readonly string _hwid;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _heartbeatCts;
    private FullScanReport? _lastReport;
    private bool _verifiedWithServer;
    private bool _discordWhitelisted;
    private bool _serverRejected;
    private bool _inGameServer;
    private bool _runtimeFlagged;
    private string _lastSyncError = "";
    private bool _minimizedForCurrentFiveMSession;
    private bool _autoMinimizeArmed;
    private bool _isExplicitExit;
    private bool _isScanning;
    private bool _hasConsentedThisSession;
    private bool _didFullFiveMScanForSession;
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
    /// </summary>
    private DateTime _lastScreenshotUtc = DateTime.MinValue;
    private readonly HashSet<int> _safeRuntimePids = new();
    private readonly List<string> _lastRuntimeFlags = new();
    private bool _waitingForFiveM;
    /// <summary>
    /// Starts as a status with false and three nulls, so the field is never null.
    /// </summary>
    private ServerApiClient.CityServerStatus _lastCityStatus = new(false, null, null, null);
    /// <summary>
    /// Starts at -1, a value no real player count can take.
    /// </summary>
    private int _displayedPlayerCount = -1;

    // Ambient particle engine
    private readonly List<AmbientParticle> _particles = new();
    private readonly Random _rng = new();
    private int _currentUiFps = 60;

    // Update Gate State
    private bool _updateRequired = false;
    private bool _isUpdatingNow = false;
    private SelfUpdaterService.UpdateAvailabilityResult? _pendingUpdateInfo = null;

    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private CrosshairOverlayWindow? _crosshairWindow;
    private int _scanEpoch;
    private DispatcherTimer? _fiveMPollTimer;
    private EventWaitHandle? _activateEvent;
    private Action? _dialogPrimaryAction;
    private Action? _dialogSecondaryAction;
    private DispatcherTimer? _playerCountAnimTimer;
    private DispatcherTimer? _decorAnimTimer;
    private bool _decorPaused;
    private double _targetParallaxX, _targetParallaxY, _currentParallaxX, _currentParallaxY;
    private DispatcherTimer? _toastHideTimer;
    private bool _suppressCrosshairEvents;

    // Discord auth state
    private DiscordWhitelistStatus? _lastDiscordStatus;
    private CancellationTokenSource? _discordLoginCts;

    /// <summary>
    /// Order matters: XAML controls must exist before sizing and text assignment, and config and
    /// preferences must load before the API client, Discord auth and UI text that read them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ApplyResponsiveWindowSize();
        NativeMethods.EnableDebugPrivilege();
        SelvoNexBridge.EnsureLoaded();

        _config = AppConfig.Load();
        _prefs = UserPreferences.Load();
        // These in-memory overrides replace whatever was loaded. Unless something changes the mode
        // before Loaded, ShowStartupLoadingAndReveal then takes its LOW branch.
        _prefs.GraphicsMode = "LOW";
        _prefs.UiEffectsEnabled = false;
        _api = new ServerApiClient(_config);
        _discordAuth = new DiscordAuthService(_config);

        // Restore saved Discord identity if available.
        if (!string.IsNullOrWhiteSpace(_prefs.DiscordId))
        {
            // The username is copied only when a non-blank ID exists, so a stored username without
            // an ID is ignored.
            _api.DiscordId = _prefs.DiscordId;
            _api.DiscordUsername = _prefs.DiscordUsername;
        }

        _hwid = HwidService.GetStableHwidHash();

        SubtitleText.Text = _config.FiveMConnectEndpoint.ToUpperInvariant();
        HeroTitleText.Text = _config.ServerName;
        CityNameText.Text = _config.CityName;
        VersionText.Text = $"v{_config.LauncherVersion}";

        bool isAdmin = IsProcessRunningAsAdmin();
        // Shows the first six characters plus four asterisks, e.g. "a1b2c3d4e5" becomes
        // "a1b2c3****". Hashes shorter than eight characters show only "******".
        string maskedHwid = _hwid.Length >= 8 ? _hwid.Substring(0, 6) + "****" : "******";
        // The range slice requires SessionId to have at least eight characters and throws
        // otherwise.
        FooterStatusText.Text = $"Session: {_api.SessionId[..8]}  |  {(isAdmin ? "Admin" : "User")}  |  HWID: {maskedHwid}";

        // The list is created once and kept readonly, so the grid stays bound to the same item
        // objects for the window's lifetime.
        _checkItems = _scanRunner.CreateCheckItems();
        ChecksGrid.ItemsSource = _checkItems;

        ApplyUiEffectsPreference();
        ApplyLocalizedTexts();
        InitializeTrayIcon();
        SyncCrosshairWindow();

        // Loops, timers and the consent modal wait for Loaded, so they start only after the visual
        // tree exists.
        Loaded += MainWindow_Loaded;
    }


    /// <summary>
    /// Fits a 1440x900 design into 94% of the work area, never above 1.0 or below 0.65. On a
    /// 1366x728 area: 1284.0/1440=0.892 and 684.3/900=0.760, so scale 0.760 gives 1095x684. A
    /// 1920x1040 area caps at 1.0 and gives 1440x900.
    /// </summary>
    private void ApplyResponsiveWindowSize()
    {
        try
        {
            var wa = SystemParameters.WorkArea;
            // A zero or negative work area leaves the XAML default size.
            if (wa.Width <= 0 || wa.Height <= 0) return;
            double scale = Math.Min(1.0, Math.Min((wa.Width * 0.94) / 1440.0, (wa.Height * 0.94) / 900.0));
            scale = Math.Max(0.65, scale);
            Width = Math.Round(1440 * scale);
            Height = Math.Round(900 * scale);
        }
        catch { }
    }

    private void InitializeTrayIcon()
    {
        // The system shield icon is the fallback when the embedded icon resource is missing or
        // fails to load.
        System.Drawing.Icon appIcon = System.Drawing.SystemIcons.Shield;
        try
        {
            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/bunny_icon.ico"));
            if (iconStream != null)
            {
                appIcon = new System.Drawing.Icon(iconStream.Stream);
            }
        }
        catch
        {
        }

        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = appIcon,
            Visible = true,
            Text = $"{_config.ServerName} · Bunny Launcher"
        };

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Mở Launcher / Open", null, (_, _) => RestoreFromTray());
        menu.Items.Add("Quét lại / Re-Scan", null, (_, _) =>
        {
            RestoreFromTray();
            // A re-scan needs consent in this session; otherwise the consent modal opens in
            // non-first-launch mode instead.
            if (_hasConsentedThisSession)
                StartScanAndVerifyAsync();
            else
                ShowConsentModal(firstLaunch: false);
        });
        menu.Items.Add("Bật/Tắt Tâm ngắm (Crosshair)", null, (_, _) =>
        {
            // Runs the toggle through the window's Dispatcher, because the handler comes from a
            // WinForms menu event. The preference is saved before the overlay window is synced to
            // it.
            Dispatcher.Invoke(() =>
            {
                _prefs.CrosshairEnabled = !_prefs.CrosshairEnabled;
                _prefs.Save();
                SyncCrosshairWindow();
            });
        });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Thoát / Exit", null, (_, _) => ExitApplication());
        _trayIcon.ContextMenuStrip = menu;

        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    /// <summary>
    /// Any failure to read the identity counts as non-admin, so the footer shows "User".
    /// </summary>
    private static bool IsProcessRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // A minimized or hidden window counts as background, so the graphics mode is reapplied
        // with that flag on every state change.
        StateChanged += (_, _) =>
        {
            bool isBackground = WindowState == WindowState.Minimized || !IsVisible;
            ApplyGraphicsMode(_prefs.GraphicsMode, isBackground);
        };

        ShowStartupLoadingAndReveal();
        // Applies the foreground mode right after the reveal starts, because StateChanged only
        // fires on later changes.
        ApplyGraphicsMode(_prefs.GraphicsMode, false);
        StartActivateListener();
        StartFiveMPollTimer();
        StartHeartbeatLoop();
        StartCityPlayerCountLoop();
        StartUpdateWatchLoop();
        // Neither this async call nor the Discord refresh is awaited. Loaded returns at once and
        // they finish later on the dispatcher.
        CheckUpdateGateAsync(promptIfAvailable: true);
        UpdateDiscordSidebarCard(null);
        _ = RefreshDiscordStatusAsync(false);
        // firstLaunch is true only here; the tray re-scan path passes false.
        ShowConsentModal(firstLaunch: true);
    }

    private void ShowStartupLoadingAndReveal()
    {
        // A null mode is treated as ULTRA, and any mode other than LOW gets the animated reveal.
        string mode = (_prefs.GraphicsMode ?? "ULTRA").ToUpperInvariant();
        if (mode == "LOW")
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            MainShellGrid.Opacity = 1.0;
            return;
        }

        LoadingOverlay.Visibility = Visibility.Visible;
        LoadingOverlay.Opacity = 1.0;
        // The shell starts invisible at 96.5% scale, so the reveal can fade and grow it to full
        // size.
        MainShellGrid.Opacity = 0.0;
        MainShellScale.ScaleX = 0.965;
        MainShellScale.ScaleY = 0.965;

        var rotateAnim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2))
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        LoadingRingRotate.BeginAnimation(RotateTransform.AngleProperty, rotateAnim);

        // The loading ring shows for 480 ms. Then the overlay fades out over 360 ms while the
        // shell fades in and scales to 1.0 over 600 ms, both with a cubic ease-out.
        var revealTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(480) };
        revealTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once.
            revealTimer.Stop();
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeOutAnim = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(360)) { EasingFunction = ease };
            fadeOutAnim.Completed += (_, _) =>
            {
                // Passing null removes the endless rotation, so it doesn't keep running on the
                // collapsed overlay.
                LoadingRingRotate.BeginAnimation(RotateTransform.AngleProperty, null);
                LoadingOverlay.Visibility = Visibility.Collapsed;
            };
            LoadingOverlay.BeginAnimation(OpacityProperty, fadeOutAnim);

            TimeSpan mainDur = TimeSpan.FromMilliseconds(600);
            MainShellGrid.BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, 1.0, mainDur) { EasingFunction = ease });
            MainShellScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.965, 1.0, mainDur) { EasingFunction = ease });
            MainShellScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.965, 1.0, mainDur) { EasingFunction = ease });
            RunChecksGridStaggerAnimation();
        };
        revealTimer.Start();
    }
}
