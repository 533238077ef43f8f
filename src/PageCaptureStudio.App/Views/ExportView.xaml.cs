using System.Windows.Controls;
namespace PageCaptureStudio.App.Views;
public partial class ExportView : UserControl { public ExportView(){ InitializeComponent(); } }
