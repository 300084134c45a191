using System.Globalization;

namespace Mireto.Studio.Maui.Models;

/// <summary>
/// The language of the app's texts, from the current UI culture.
/// </summary>
public class Localization
{
    public static Localization Instance { get; } = new();

    public bool IsJapanese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja";
}
