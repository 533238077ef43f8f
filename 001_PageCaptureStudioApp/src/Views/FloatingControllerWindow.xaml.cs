using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using PageCaptureStudio.Core.Geometry;

namespace PageCaptureStudio.App.Views;

public partial class FloatingControllerWindow : Window
{
    public FloatingControllerWindow()
    {
        InitializeComponent();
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
    /// corner reaches into that spot, it moves to the top-left instead. Example: with a 1920×1040
    /// work area it sits at 1620,820, and a region ending past 1600,800 sends it to 20,20.
    /// </summary>
    public void PositionAwayFrom(PixelRect region)
    {
        var work = SystemParameters.WorkArea;
        Left = work.Right - 300;
        Top = work.Bottom - 220;

        var dpi = 1.0;
        var regionRightDip = region.Right / dpi;
        var regionBottomDip = region.Bottom / dpi;
        if (regionRightDip > work.Right - 320 && regionBottomDip > work.Bottom - 240)
        {
            Left = work.Left + 20;
            Top = work.Top + 20;
        }
    }
}
