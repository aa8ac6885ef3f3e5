using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WordPeek;

/// <summary>
/// Base for the floating popups — frameless, transparent, topmost and never activated,
/// so they don't take focus from the window being read.
/// <para>
/// Positions are physical pixels; <see cref="Native.ScaleAt"/> gives the DPI scale of
/// the monitor at a point, so Fit and ShowAt agree.
/// </para>
/// </summary>
public class PopupWindow : Window
{
    private readonly bool clickThrough;

    protected PopupWindow(bool clickThrough)
    {
        this.clickThrough = clickThrough;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        Focusable = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        FontFamily = Theme.Ui;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        // Starts far off screen, so nothing shows at a default spot before the first ShowAt.
        Left = -10000;
        Top = -10000;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // TOOLWINDOW keeps these out of alt-tab, NOACTIVATE keeps them from taking focus,
        // TRANSPARENT lets clicks pass through.
        Native.AddExStyle(Handle, Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE
            | (clickThrough ? Native.WS_EX_TRANSPARENT : 0));
    }

    /// <summary>
    /// EnsureHandle creates the HWND if needed, so this works before Show.
    /// </summary>
    public nint Handle => new WindowInteropHelper(this).EnsureHandle();

    /// <summary>
    /// Where the popup is actually painted, in physical pixels — read live (empty when
    /// hidden).
    /// </summary>
    public System.Drawing.Rectangle PhysicalRect
    {
        get
        {
            // When hidden this returns an empty rectangle instead of a stale one from
            // GetWindowRect.
            if (!IsVisible)
                return System.Drawing.Rectangle.Empty;
            Native.GetWindowRect(Handle, out var r);
            return System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }
    }

    public void HideIfVisible()
    {
        if (IsVisible)
            Hide();
    }

    /// <summary>
    /// Sets the content, measures it and returns its size in physical pixels at the
    /// given scale, for placing it with ShowAt.
    /// </summary>
    protected System.Drawing.Size Fit(UIElement content, double scale)
    {
        Content = content;
        // An unbounded measure yields the content's natural size; only an explicit MaxWidth makes
        // text wrap.
        content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = content.DesiredSize;
        // Rounded up so no fraction of a pixel is cut off, e.g. 101.3 DIP at scale 1.5 is 151.95,
        // giving 152 px.
        return new System.Drawing.Size((int)Math.Ceiling(desired.Width * scale), (int)Math.Ceiling(desired.Height * scale));
    }

    /// <summary>Show/move so the window's top-left corner sits at the physical point (x, y).</summary>
    protected void ShowAt(int x, int y)
    {
        // moving across monitors changes the DPI scale WPF works in
        var scale = Native.ScaleAt(new Native.POINT(x, y));
        if (!IsVisible)
        {
            // Left and Top are in DIPs, e.g. physical x 1500 at scale 1.5 gives Left 1000.
            Left = x / scale;
            Top = y / scale;
            Show();
        }

        // Lays out the new content before the native move.
        UpdateLayout();

        // Move to the exact physical position and keep the window topmost.
        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, x, y, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
    }

    /// <summary>The work area (minus taskbar) of the monitor nearest <paramref name="p"/>, physical px.</summary>
    protected static System.Drawing.Rectangle WorkArea(Native.POINT p) =>
        System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(p.X, p.Y)).WorkingArea;

    /// <summary>Wraps content in the shared rounded, translucent panel with a shadow.</summary>
    protected static System.Windows.Controls.Border Panel(UIElement inner, double radius) => new()
    {
        Background = Theme.B(Theme.PanelBg),
        CornerRadius = new CornerRadius(radius),
        BorderBrush = Theme.B(Theme.Border),
        BorderThickness = new Thickness(1),
        Child = inner,
        Margin = new Thickness(6),
        Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.35 },
    };
}
