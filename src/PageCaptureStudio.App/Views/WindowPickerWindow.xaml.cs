/*
 * A modal list for picking a window. The first entry is preselected, and each selection change
 * updates SelectedWindow. A double-click or the select button accepts the choice by setting
 * DialogResult to true.
 */
using System.Windows;
using System.Windows.Input;
using PageCaptureStudio.Core.Models;

namespace PageCaptureStudio.App.Views;

public partial class WindowPickerWindow : Window
{
    public WindowInfo? SelectedWindow { get; private set; }

    public WindowPickerWindow(IReadOnlyList<WindowInfo> windows)
    {
        InitializeComponent();
        List.ItemsSource = windows;
        if (windows.Count > 0)
        {
            List.SelectedIndex = 0;
        }
    }

    private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Because this runs on every change, SelectedWindow can be non-null after a cancel, so
        // callers must check DialogResult.
        SelectedWindow = List.SelectedItem as WindowInfo;
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (List.SelectedItem is WindowInfo w)
        {
            SelectedWindow = w;
            DialogResult = true;
        }
    }

    private void OnSelect(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is WindowInfo w)
        {
            SelectedWindow = w;
            DialogResult = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
