/*
 * Lets the user drag a rectangle over the virtual desktop, dims everything outside it, and returns
 * it as SelectedRegion once it is confirmed. A press starts a drag at the cursor, read in physical
 * pixels. Each move rebuilds the rectangle, clamps it to the virtual bounds and redraws it. On
 * release, a selection under 4×4 is discarded and anything larger shows the confirm bar. Drawing
 * converts physical pixels to canvas units through ToLocal and _scale. Enter, a double-click or
 * the confirm button end with DialogResult true, and Escape or cancel end with false.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PageCaptureStudio.Core.Geometry;
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.App.Views;

public partial class RegionSelectionWindow : Window
{
    /// <summary>
    /// Virtual desktop bounds in physical pixels; every drag and nudge is clamped to them.
    /// </summary>
    private readonly PixelRect _virtual;
    private bool _dragging;

    /// <summary>
    /// Current selection in physical screen pixels, seeded from a non-empty initial region.
    /// </summary>
    private PixelRect _selPhys;
    /// <summary>
    /// Selection from before the last single press. A double-click's first press clears the
    /// selection, so the double-click confirms this one.
    /// </summary>
    private PixelRect _beforePress;
    /// <summary>
    /// Cursor position at the press, the fixed corner of the drag.
    /// </summary>
    private int _startX, _startY;

    /// <summary>
    /// Physical pixels per canvas unit; lengths are divided by it before drawing. Example: at 1.5,
    /// a selection 300 pixels wide is drawn 200 units wide.
    /// </summary>
    private double _scale = 1d;

    /// <summary>
    /// Stays null unless Confirm accepts a selection of at least 4×4.
    /// </summary>
    public PixelRect? SelectedRegion { get; private set; }

    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    public RegionSelectionWindow(PixelRect virtualBounds, IReadOnlyList<MonitorInfo> monitors, PixelRect? initial)
    {
        InitializeComponent();
        _virtual = virtualBounds;
        if (initial is { IsEmpty: false } iv) _selPhys = iv;

        Loaded += OnLoaded;
        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        // If the presses left an empty or tiny selection, the one saved before the first press is
        // restored, and the double-click confirms only if that result is at least 4×4.
        MouseDoubleClick += (_, _) => { if (!HasValidSelection()) _selPhys = _beforePress; if (HasValidSelection()) Confirm(); };
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// A side shorter than 4 pixels marks the selection as an accidental click.
    /// </summary>
    private bool HasValidSelection() => _selPhys.Width >= 4 && _selPhys.Height >= 4;

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // GetCursorPos gives physical screen pixels, the same space as _virtual, not WPF's scaled
        // units.
        GetCursorPos(out POINT pt);
        // A double-click's second press keeps the selection its first press found.
        if (e.ClickCount == 1) _beforePress = _selPhys;
        _startX = pt.X; _startY = pt.Y;
        _dragging = true;
        // Every press throws away the old selection and starts a zero-size one at the cursor.
        _selPhys = new PixelRect(pt.X, pt.Y, 0, 0);
        // Capture keeps move and release events arriving even if the cursor leaves the window
        // during the drag.
        CaptureMouse();

        SelectionBorder.Visibility = Visibility.Visible;
        SizeChip.Visibility = Visibility.Visible;
        HintChip.Visibility = Visibility.Collapsed;
        ConfirmBar.Visibility = Visibility.Collapsed;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        GetCursorPos(out POINT pt);
        // The rectangle spans the fixed start point and the current cursor and is clipped to the
        // virtual desktop.
        _selPhys = PixelRect.FromCorners(_startX, _startY, pt.X, pt.Y).ClampTo(_virtual);
        RedrawSelection();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();

        // A click without a real drag leaves a tiny rectangle, which resets the window to the hint
        // state.
        if (!HasValidSelection())
        {
            ResetSelection();
            return;
        }
        RedrawSelection();
        ShowConfirmBar();
    }

    private void ResetSelection()
    {
        _selPhys = new PixelRect(0, 0, 0, 0);
        SelectionBorder.Visibility = Visibility.Collapsed;
        SizeChip.Visibility = Visibility.Collapsed;
        ConfirmBar.Visibility = Visibility.Collapsed;
        HintChip.Visibility = Visibility.Visible;
        LayoutDim(0, 0, 0, 0);
    }

    private void ShowConfirmBar()
    {
        var (lx, ly) = ToLocal(_selPhys.Left, _selPhys.Top);
        var lh = _selPhys.Height / _scale;

        ConfirmBar.Visibility = Visibility.Visible;
        // A forced layout pass gives the newly visible bar real sizes; 380×44 is used only if it
        // still measures zero.
        ConfirmBar.UpdateLayout();
        var barW = ConfirmBar.ActualWidth > 0 ? ConfirmBar.ActualWidth : 380;
        var barH = ConfirmBar.ActualHeight > 0 ? ConfirmBar.ActualHeight : 44;

        // The bar lines up with the selection's left edge but stays inside the canvas
        // horizontally.
        var left = Math.Clamp(lx, 0, Math.Max(0, Root.Width - barW));
        var top = ly + lh + 10;
        // The bar sits 10 units below the selection, or above it if it would run past the bottom.
        // Example: canvas 1080 high, selection bottom 1050, bar 44: 1060+44 exceeds 1080, so top
        // becomes ly−54, but never below 0.
        if (top + barH > Root.Height)
        {
            top = Math.Max(0, ly - barH - 10);
        }
        Canvas.SetLeft(ConfirmBar, left);
        Canvas.SetTop(ConfirmBar, top);
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e) => Confirm();
    private void OnRedoClick(object sender, RoutedEventArgs e) => ResetSelection();
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Arrow keys resize by 1 pixel, or by 10 with Shift held.
        var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        switch (e.Key)
        {
            case Key.Escape:
                DialogResult = false;
                Close();
                break;
            case Key.Enter:
                Confirm();
                break;
            case Key.Left: NudgeSize(-step, 0); break;
            case Key.Right: NudgeSize(step, 0); break;
            case Key.Up: NudgeSize(0, -step); break;
            case Key.Down: NudgeSize(0, step); break;
        }
    }

    /// <summary>
    /// Keeps the top-left corner fixed and changes only the size, never below 1 pixel; does nothing
    /// when there is no selection.
    /// </summary>
    private void NudgeSize(int dw, int dh)
    {
        if (_selPhys.IsEmpty) return;
        var w = Math.Max(1, _selPhys.Width + dw);
        var h = Math.Max(1, _selPhys.Height + dh);
        _selPhys = new PixelRect(_selPhys.X, _selPhys.Y, w, h).ClampTo(_virtual);
        RedrawSelection();
        // Moves the confirm bar to follow the resized selection.
        if (ConfirmBar.Visibility == Visibility.Visible)
        {
            ShowConfirmBar();
        }
    }

    private void RedrawSelection()
    {
        var (lx, ly) = ToLocal(_selPhys.Left, _selPhys.Top);
        var lw = _selPhys.Width / _scale;
        var lh = _selPhys.Height / _scale;

        Canvas.SetLeft(SelectionBorder, lx);
        Canvas.SetTop(SelectionBorder, ly);
        SelectionBorder.Width = lw;
        SelectionBorder.Height = lh;
        SelectionBorder.Visibility = Visibility.Visible;

        // The chip shows the size in physical pixels, not the scaled drawing size.
        SizeText.Text = $"{_selPhys.Width} × {_selPhys.Height}";
        SizeChip.Visibility = Visibility.Visible;
        Canvas.SetLeft(SizeChip, Math.Max(0, lx));
        // The chip sits 30 units above the selection and is pinned to 0 when the selection touches
        // the top edge.
        Canvas.SetTop(SizeChip, Math.Max(0, ly - 30));

        // Dim the area around the selection.
        LayoutDim(lx, ly, lw, lh);
    }

    /// <summary>
    /// Tiles four rectangles around the hole at x,y,w,h in canvas units. Top and bottom span the
    /// full width, while left and right cover only the selection's height. All zeros leave
    /// DimBottom covering the whole canvas.
    /// </summary>
    private void LayoutDim(double x, double y, double w, double h)
    {
        var cwLocal = Root.Width;
        var chLocal = Root.Height;

        Canvas.SetLeft(DimTop, 0);
        Canvas.SetTop(DimTop, 0);
        DimTop.Width = cwLocal;
        DimTop.Height = Math.Max(0, y);

        Canvas.SetLeft(DimBottom, 0);
        Canvas.SetTop(DimBottom, y + h);
        DimBottom.Width = cwLocal;
        DimBottom.Height = Math.Max(0, chLocal - (y + h));

        Canvas.SetLeft(DimLeft, 0);
        Canvas.SetTop(DimLeft, y);
        DimLeft.Width = Math.Max(0, x);
        DimLeft.Height = Math.Max(0, h);

        Canvas.SetLeft(DimRight, x + w);
        Canvas.SetTop(DimRight, y);
        DimRight.Width = Math.Max(0, cwLocal - (x + w));
        DimRight.Height = Math.Max(0, h);
    }

    /// <summary>
    /// Checks the 4×4 minimum again because Enter can reach here with no selection; a selection
    /// that is too small closes the window as cancelled.
    /// </summary>
    private void Confirm()
    {
        if (_selPhys.Width < 4 || _selPhys.Height < 4)
        {
            DialogResult = false;
            Close();
            return;
        }
        SelectedRegion = _selPhys;
        DialogResult = true;
        Close();
    }
}
