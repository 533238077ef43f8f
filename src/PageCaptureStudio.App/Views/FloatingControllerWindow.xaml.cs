using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using PageCaptureStudio.Core.Geometry;

namespace PageCaptureStudio.App.Views;

public partial class FloatingControllerWindow : Window
{
    public FloatingControllerWindow()
    {
        InitializeComponent();
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    /// <summary>
    /// Kept out of every capture, since it may sit inside the region, and never activated by a click,
    /// so the navigation key keeps going to the document (ShowActivated holds only for the first show).
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
    }

    private void OnDragMove(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the primary button is down, so it is only called while pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Docks the controller near the bottom-right of the work area. If the region's bottom-right
    /// corner reaches into that spot, it moves to the top-left instead. The region is in physical
    /// pixels and the work area in device-independent units, so the region is divided by the DPI
    /// scale. Example: with a 1920×1040 work area it sits at 1620,820, and at 100% a region ending
    /// past 1600,800 sends it to 20,20 (at 150%, past 2400,1200).
    /// </summary>
    public void PositionAwayFrom(PixelRect region)
    {
        var work = SystemParameters.WorkArea;
        Left = work.Right - 300;
        Top = work.Bottom - 220;

        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
        var regionRightDip = region.Right / dpi;
        var regionBottomDip = region.Bottom / dpi;
        if (regionRightDip > work.Right - 320 && regionBottomDip > work.Bottom - 240)
        {
            Left = work.Left + 20;
            Top = work.Top + 20;
        }
    }
}
