using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace FiveMLauncherAC;

public partial class CrosshairOverlayWindow : Window
{
    // Win32 extended window styles
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x0020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;

    private readonly DispatcherTimer _keepAliveTimer;
    private IntPtr _hwnd;
    private int _lastScreenW;
    private int _lastScreenH;

    public CrosshairOverlayWindow()
    {
        InitializeComponent();
        // Every 1.5 s while visible, this re-asserts the topmost position and the centring, since
        // other topmost windows can rise above it. IsVisibleChanged starts and stops the timer.
        _keepAliveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _keepAliveTimer.Tick += (_, _) => EnsureVisibleAndCentered();

        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                EnsureVisibleAndCentered();
                _keepAliveTimer.Start();
            }
            else
            {
                _keepAliveTimer.Stop();
            }
        };
        Closed += (_, _) =>
        {
            _keepAliveTimer.Stop();
            // Otherwise the static SystemEvents event would keep a reference to this window after
            // it closes.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        };
        CenterOnPrimaryScreen();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only from here on, so the extended styles and the pixel-exact
        // placement must wait until now.
        _hwnd = new WindowInteropHelper(this).Handle;

        // WS_EX_TRANSPARENT → clicks pass through the overlay
        // WS_EX_TOOLWINDOW → no taskbar button
        // WS_EX_NOACTIVATE → doesn't steal focus from the game
        int style = GetWindowLong(_hwnd, GWL_EXSTYLE);
        // The new flags are ORed onto the current style, so the styles WPF already set are kept.
        SetWindowLong(_hwnd, GWL_EXSTYLE, style | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        EnsureVisibleAndCentered();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Defer so GetSystemMetrics reads the new monitor topology.
        Dispatcher.BeginInvoke(new Action(EnsureVisibleAndCentered));
    }

    public void CenterOnPrimaryScreen()
    {
        EnsureVisibleAndCentered();
    }

    private void EnsureVisibleAndCentered()
    {
        // Does nothing until the window is visible or has a handle.
        if (!IsVisible && _hwnd == IntPtr.Zero) return;

        int screenW = GetSystemMetrics(SM_CXSCREEN);
        int screenH = GetSystemMetrics(SM_CYSCREEN);
        // Used when the metrics call returns zero or less.
        if (screenW <= 0 || screenH <= 0)
        {
            screenW = (int)Math.Round(SystemParameters.PrimaryScreenWidth);
            screenH = (int)Math.Round(SystemParameters.PrimaryScreenHeight);
        }

        if (_hwnd != IntPtr.Zero)
        {
            var source = PresentationSource.FromVisual(this);
            double dpiScaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double dpiScaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

            // Width and Height are device-independent units, but SetWindowPos takes device pixels.
            // At 150% scaling, 96 becomes 144 px, so on a 1920×1080 screen left = (1920-144)/2 =
            // 888 and top = 468.
            int winW = Math.Max(1, (int)Math.Round(Width * dpiScaleX));
            int winH = Math.Max(1, (int)Math.Round(Height * dpiScaleY));
            int left = (screenW - winW) / 2;
            int top = (screenH - winH) / 2;

            // Topmost z-order survives resolution / monitor changes; SWP_NOACTIVATE
            // keeps the game focused. The design is transparent-centered, so recentering
            // (instead of edge-anchoring) keeps the crosshair over the in-game reticle.
            SetWindowPos(_hwnd, HWND_TOPMOST, left, top, winW, winH,
                SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }
        else if (screenW != _lastScreenW || screenH != _lastScreenH)
        {
            // Before a handle exists, placement falls back to WPF Left/Top in device-independent
            // units. This happens only when the screen size differs from the last call.
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
        }

        _lastScreenW = screenW;
        _lastScreenH = screenH;
    }

    public void ApplyStyle(string style, string hexColor, bool glowEnabled = true,
        double scale = 1.0, double thickness = 2.0, double gap = 4.0, double opacity = 1.0)
    {
        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(hexColor);
        }
        catch
        {
            color = Color.FromRgb(255, 45, 149); // fallback #FF2D95 (Bunny pink)
        }

        RenderCrosshairToCanvas(DrawCanvas, 72, style, color, scale, thickness, gap);

        // Opacity never goes below 0.2, so the crosshair stays visible whatever value is passed.
        RootGrid.Opacity = Math.Clamp(opacity, 0.2, 1.0);
        // Size comes from scale inside the drawing, so the root transform stays at 1.
        RootScale.ScaleX = 1.0;
        RootScale.ScaleY = 1.0;
        CrosshairGlowEffect.Color = color;
        // Turning glow off zeroes both the blur and the opacity of the shadow.
        CrosshairGlowEffect.BlurRadius = glowEnabled ? 11 : 0;
        CrosshairGlowEffect.Opacity = glowEnabled ? 0.92 : 0;

        CenterOnPrimaryScreen();
    }

    /// <summary>
    /// Renders a crosshair style onto a Canvas. Coordinates are in device-independent pixels.
    /// </summary>
    public static void RenderCrosshairToCanvas(Canvas canvas, double canvasSize, string style, Color color, double scale, double thickness, double gap)
    {
        canvas.Children.Clear();
        double center = canvasSize / 2.0;

        // Inputs are clamped: scale 0.5–2.2, thickness 1–5, and gap 0–14 before scaling. With the
        // defaults (1, 2, 4) the gap is 4 and each arm is 7.
        double overallScale = Math.Clamp(scale, 0.5, 2.2);
        double strokeThickness = Math.Clamp(thickness, 1, 5);
        double gapPixels = Math.Clamp(gap, 0, 14) * overallScale;
        double armLength = 7 * overallScale;
        var brush = new SolidColorBrush(color);

        void AddRect(double x, double y, double w, double h)
        {
            // A corner radius of half the shorter side gives rounded pill ends; width and height
            // never drop below 1.
            var rect = new Rectangle
            {
                Width = Math.Max(1, w),
                Height = Math.Max(1, h),
                Fill = brush,
                RadiusX = Math.Min(w, h) / 2,
                RadiusY = Math.Min(w, h) / 2
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }

        void AddDot(double diameter)
        {
            // A dot is never smaller than 2 across.
            double d = Math.Max(2.0, diameter);
            var dot = new Ellipse { Width = d, Height = d, Fill = brush };
            Canvas.SetLeft(dot, center - d / 2);
            Canvas.SetTop(dot, center - d / 2);
            canvas.Children.Add(dot);
        }

        // Alpha 64 of 255 is about a quarter opacity; it is used only as the heart's fill.
        var heartFill = new SolidColorBrush(Color.FromArgb(64, color.R, color.G, color.B));

        switch (style)
        {
            case "Cross":
                // With scale 1 and thickness 2 on a 72 canvas, the centre is 36 and this bar spans
                // x 29–43, y 35–37.
                AddRect(center - armLength, center - strokeThickness / 2, armLength * 2, strokeThickness);
                AddRect(center - strokeThickness / 2, center - armLength, strokeThickness, armLength * 2);
                break;

            case "DynamicGap":
                AddDot(Math.Max(2.5, strokeThickness * 1.4));
                // Arms start gapPixels from the centre, so with gap 4 the right arm covers x
                // 40–47.
                AddRect(center - gapPixels - armLength, center - strokeThickness / 2, armLength, strokeThickness);
                AddRect(center + gapPixels, center - strokeThickness / 2, armLength, strokeThickness);
                AddRect(center - strokeThickness / 2, center - gapPixels - armLength, strokeThickness, armLength);
                AddRect(center - strokeThickness / 2, center + gapPixels, strokeThickness, armLength);
                break;

            case "CircleDot":
                // gapPixels is already scaled, so scale applies twice here. Scale 1 with gap 4
                // gives 12 + 6.4 = 18.4; scale 2 gives (12 + 12.8) × 2 = 49.6.
                double ringSize = (12 + gapPixels * 1.6) * overallScale;
                var ring = new Ellipse
                {
                    Width = ringSize,
                    Height = ringSize,
                    Stroke = brush,
                    StrokeThickness = strokeThickness
                };
                Canvas.SetLeft(ring, center - ringSize / 2);
                Canvas.SetTop(ring, center - ringSize / 2);
                canvas.Children.Add(ring);
                AddDot(Math.Max(2.5, strokeThickness * 1.5));
                break;

            case "Diamond":
                // Half-diagonal of the diamond, scaled twice like the ring: scale 1 with gap 4
                // gives 8 + 2.8 = 10.8.
                double radius = (8 + gapPixels * 0.7) * overallScale;
                var diamond = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"M{center},{center - radius} L{center + radius},{center} L{center},{center + radius} L{center - radius},{center} Z")),
                    Stroke = brush,
                    StrokeThickness = strokeThickness
                };
                canvas.Children.Add(diamond);
                AddDot(Math.Max(2.5, strokeThickness * 1.3));
                break;

            case "TacticalT":
                AddDot(Math.Max(2.5, strokeThickness * 1.3));
                AddRect(center - gapPixels - armLength, center - strokeThickness / 2, armLength, strokeThickness);
                AddRect(center + gapPixels, center - strokeThickness / 2, armLength, strokeThickness);
                // Same as DynamicGap but without the upper arm.
                AddRect(center - strokeThickness / 2, center + gapPixels, strokeThickness, armLength);
                break;

            case "Brackets":
                // bx is half the distance between the two brackets and is at least 4. by is their
                // half-height, and bk is the length of each bracket's horizontal stubs.
                double bx = Math.Max(4, gapPixels + 3 * overallScale);
                double by = 7 * overallScale;
                double bk = 3.5 * overallScale;
                var br = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"M{center - bx + bk},{center - by} L{center - bx},{center - by} L{center - bx},{center + by} L{center - bx + bk},{center + by} " +
                        $"M{center + bx - bk},{center - by} L{center + bx},{center - by} L{center + bx},{center + by} L{center + bx - bk},{center + by}")),
                    Stroke = brush,
                    StrokeThickness = strokeThickness
                };
                canvas.Children.Add(br);
                AddDot(Math.Max(2.5, strokeThickness * 1.4));
                break;

            case "BunnyHeart":
                double heartScale = 0.95 * overallScale;
                // The outline is drawn around the origin, with x from -9 to 9 and y from -9 to
                // 7.5.
                var heart = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M0,7.5 C0,7.5 -9,1.5 -9,-4 C-9,-7 -6.7,-9 -4.2,-9 C-2.4,-9 -0.8,-7.9 0,-6.4 C0.8,-7.9 2.4,-9 4.2,-9 C6.7,-9 9,-7 9,-4 C9,1.5 0,7.5 0,7.5 Z"),
                    Stroke = brush,
                    StrokeThickness = strokeThickness,
                    Fill = heartFill
                };
                var transform = new TransformGroup();
                transform.Children.Add(new ScaleTransform(heartScale, heartScale));
                // In a TransformGroup the scale applies first, so the move to the centre is not
                // scaled. The extra 1 pushes the heart down because its outline sits mostly above
                // its origin.
                transform.Children.Add(new TranslateTransform(center, center + 1));
                heart.RenderTransform = transform;
                canvas.Children.Add(heart);
                break;

            default:
                // Any other style name, including null, draws a single dot; with thickness 2 and
                // scale 1 it is 6 across.
                AddDot((4 + strokeThickness) * overallScale);
                break;
        }
    }
}
