/*
 * Code-behind that does nothing beyond loading the view's markup in the constructor.
 */
using System.Windows.Controls;

namespace PageCaptureStudio.App.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
