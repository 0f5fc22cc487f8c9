using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Lanmedor.Tray.Core;

namespace Lanmedor.Tray.Views;

/// <summary>
/// A fixed label of a view in the tray's language, from one of the shipped resource sets:
/// <c>{v:Text PagesB, Dialog_Save}</c>. Without a key it converts a bound key of its set:
/// <c>{Binding ActionKey, Converter={v:Text Set=PagesB}}</c>.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TextExtension : MarkupExtension, IValueConverter
{
    public TextExtension()
    {
    }

    public TextExtension(string set, string key)
    {
        Set = set;
        Key = key;
    }

    /// <summary>The resource set's name (Shell, PagesB, PagesC, Setup, Wizards, TrayText).</summary>
    public string Set { get; set; } = "Shell";

    /// <summary>
    /// An empty key puts the extension in converter mode.
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Without a key the extension itself is returned, so it can serve as a binding's converter.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        Key.Length == 0 ? this : Get(Key);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string { Length: > 0 } key ? Get(key) : string.Empty;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Set is matched case-sensitively. First throws if no shipped set has that name.
    /// </summary>
    private string Get(string key) => UiStrings.All.First(s => s.Name == Set).Get(key, UiStrings.UiCulture);
}

/// <summary>
/// The negation of a flag: as a visibility, collapsed while the flag is true (the counterpart of
/// <see cref="BooleanToVisibilityConverter"/>); otherwise the flag's opposite.
/// </summary>
public sealed class NotConverter : IValueConverter
{
    /// <summary>
    /// Visibility: only an exact true collapses. Otherwise anything not exactly true, including
    /// null, gives true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        targetType == typeof(Visibility)
            ? value is true ? Visibility.Collapsed : Visibility.Visible
            : value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
