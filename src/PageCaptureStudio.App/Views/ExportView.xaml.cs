using System.Windows.Controls;
namespace PageCaptureStudio.App.Views;
public partial class ExportView : System.Windows.Controls.UserControl { public ExportView(){ InitializeComponent(); } }
