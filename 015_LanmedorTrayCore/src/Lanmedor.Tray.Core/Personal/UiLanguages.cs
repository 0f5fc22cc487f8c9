using System.Globalization;

namespace Lanmedor.Tray.Core.Personal;

public static class UiLanguages
{
    public const string SlovakValue = "sk";
    public const string EnglishValue = "en";

    /// <summary>Everything that is not English is Slovak, including ones this build does not know.</summary>
    public static UiLanguage Parse(string? stored) =>
        string.Equals(stored, EnglishValue, StringComparison.Ordinal) ? UiLanguage.En : UiLanguage.Sk;

    public static string Format(UiLanguage language) =>
        language == UiLanguage.En ? EnglishValue : SlovakValue;

    /// <summary>The explicit override applied to a thread, independent of the inherited culture.</summary>
    public static CultureInfo Culture(UiLanguage language) =>
        language == UiLanguage.En ? TrayText.English : TrayText.Slovak;
}
