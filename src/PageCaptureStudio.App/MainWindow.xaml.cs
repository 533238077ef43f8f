/*
 * The main window, whose bindings resolve against the ShellViewModel passed in and set as its
 * DataContext.
 */
using PageCaptureStudio.Core.Services;
using PageCaptureStudio.App.ViewModels;
using System.Windows;

namespace PageCaptureStudio.App;

public partial class MainWindow : Window
{
    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        DataContext = shell;
    }
}
