/*
 * A modal text prompt: the constructor fills in the title, message and starting text, ResponseText
 * reads the box back, and the buttons set DialogResult.
 */
using System.Windows;

namespace PageCaptureStudio.App.Views;

public partial class PromptWindow : Window
{
    public string ResponseText => Input.Text;

    public PromptWindow(string title, string message, string initial)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        Input.Text = initial;
        // Waits for Loaded so that focus and select-all take hold, letting typing replace the
        // initial text.
        Loaded += (_, _) => { Input.Focus(); Input.SelectAll(); };
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
