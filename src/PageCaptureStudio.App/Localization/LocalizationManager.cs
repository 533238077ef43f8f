using System.Globalization;

namespace PageCaptureStudio.App.Localization;

/// <summary>The UI language. The app's text is in English only, so English is the one language offered.</summary>
public sealed class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new();

    private LocalizationManager() { }

    public IReadOnlyList<(string Code, string Name)> AvailableLanguages { get; } = [("en", "English")];

    public void SetLanguage(string code)
    {
        var culture = CultureInfo.GetCultureInfo(code);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
    }
}
