using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PageCaptureStudio.App.Services;
using PageCaptureStudio.Core.Branding;

namespace PageCaptureStudio.App.ViewModels;

/// <summary>MainWindow's data context: the left menu and the page on show.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly INavigationService _navigation;

    public ShellViewModel(INavigationService navigation)
    {
        _navigation = navigation;
        _navigation.CurrentPageChanged += () => CurrentPage = _navigation.CurrentPage;
        // The app opens on Home.
        _navigation.Navigate("Home");
    }

    public string Title => AppBranding.Default.ProductName;

    /// <summary>Each entry is also its navigation key.</summary>
    public IReadOnlyList<string> MenuItems { get; } = ["Home", "Sessions", "Settings", "License", "About", "Privacy", "Help"];

    [ObservableProperty]
    private object? _currentPage;

    [RelayCommand]
    private void Navigate(string? key)
    {
        if (key is not null) _navigation.Navigate(key);
    }
}
