/*
 * Code-behind that only loads this view's markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace PageCaptureStudio.App.Views;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        InitializeComponent();
    }
}
