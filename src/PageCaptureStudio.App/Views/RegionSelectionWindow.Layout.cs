using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace PageCaptureStudio.App.Views;

public partial class RegionSelectionWindow
{
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The overlay is placed in physical pixels, since WPF's Left/Top/Width/Height are layout
        // units and one window may span monitors with different scaling.
        var handle = new WindowInteropHelper(this).Handle;
        SetWindowPos(handle, 0, _virtual.X, _virtual.Y, _virtual.Width, _virtual.Height, SWP_NOZORDER | SWP_NOACTIVATE);

        _scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // The layout code reads Root.Width/Height, which stay NaN unless set.
        Root.Width = _virtual.Width / _scale;
        Root.Height = _virtual.Height / _scale;

        if (_selPhys.IsEmpty)
        {
            ResetSelection();
            return;
        }
        RedrawSelection();
        ShowConfirmBar();
    }

    /// <summary>Maps physical screen pixels to the overlay's layout units.</summary>
    private (double X, double Y) ToLocal(int x, int y)
        => ((x - _virtual.X) / _scale, (y - _virtual.Y) / _scale);
}
