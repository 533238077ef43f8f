/*
 * Code-behind for a user control whose layout comes entirely from XAML.
 */
using System.Windows.Controls;

namespace PageCaptureStudio.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        // Loads the XAML-defined layout.
        InitializeComponent();
    }
}
