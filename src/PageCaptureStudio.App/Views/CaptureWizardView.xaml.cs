using System.Windows.Controls;

namespace PageCaptureStudio.App.Views;

public partial class CaptureWizardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Loads the XAML-defined layout.
    /// </summary>
    public CaptureWizardView() { InitializeComponent(); }
}
