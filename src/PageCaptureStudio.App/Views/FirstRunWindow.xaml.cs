using Microsoft.Win32;
using PageCaptureStudio.Core.Branding;
using System.Windows;
using System.Windows.Controls;

namespace PageCaptureStudio.App.Views;

/// <summary>First-run welcome + storage disclosure. Completes when the user agrees.</summary>
public partial class FirstRunWindow : Window
{
    /// <summary>The storage folder chosen by the user (or the proposed default).</summary>
    public string? StorageFolder => StorageBox.Text;

    /// <summary>
    /// The heading and tagline come from AppBranding.Default, which App.OnStartup has loaded from branding.json.
    /// </summary>
    public FirstRunWindow(string defaultStorageFolder)
    {
        InitializeComponent();
        Heading.Text = $"Welcome to {AppBranding.Default.ProductName}";
        Sub.Text = AppBranding.Default.Tagline;
        // The box is pre-filled with the default, so StorageFolder is non-empty unless the user
        // clears it.
        StorageBox.Text = defaultStorageFolder;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose storage folder" };
        // Owned by this window so the picker stays modal to it.
        if (dialog.ShowDialog(this) == true)
            StorageBox.Text = dialog.FolderName;
    }

    private void OnAgreeChanged(object sender, RoutedEventArgs e)
        => StartButton.IsEnabled = Agree.IsChecked == true;

    private void OnStart(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult is what makes ShowDialog return true; closing any other way returns
        // false.
        DialogResult = true;
        Close();
    }
}
