/*
 * Code-behind for this view; the constructor only calls InitializeComponent to load its markup.
 */
using System.Windows.Controls;

namespace PageCaptureStudio.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
