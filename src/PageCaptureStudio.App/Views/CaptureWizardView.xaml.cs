/*
 * Code-behind for the capture wizard view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace PageCaptureStudio.App.Views;

public partial class CaptureWizardView : UserControl
{
    public CaptureWizardView() { InitializeComponent(); }
}
