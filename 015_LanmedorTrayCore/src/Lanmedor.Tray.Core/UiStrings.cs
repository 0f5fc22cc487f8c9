using System.Globalization;
using System.Resources;
using Lanmedor.Settings;

namespace Lanmedor.Tray.Core;

/// <summary>
/// One of the shipped UI's localized resource sets, identified by the name of
/// its resource file.
/// </summary>
public sealed class UiStrings
{
    public const string InvariantSuffix = "_Invariant";

    public static UiStrings Tray { get; } = new("TrayText");

    public static UiStrings Shell { get; } = new("Shell");

    public static UiStrings PagesB { get; } = new("PagesB");

    public static UiStrings PagesC { get; } = new("PagesC");

    public static UiStrings Setup { get; } = new("Setup");

    public static UiStrings Wizards { get; } = new("Wizards");

    /// <summary>The language the tray's windows show: the one the start applied, else the thread's.</summary>
    public static CultureInfo UiCulture => CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture;

    /// <summary>Every shipped resource set.</summary>
    public static IReadOnlyList<UiStrings> All { get; } = new[]
    {
        Tray,
        Shell,
        PagesB,
        PagesC,
        Setup,
        Wizards,
    };

    UiStrings(string name)
    {
        Name = name;

        Resources = new ResourceManager("Lanmedor.Tray.Core.Resources." + name, typeof(UiStrings).Assembly);
    }

    /// <summary>The resource file name, without extension.</summary>
    public string Name { get; }

    internal ResourceManager Resources { get; }

    /// <summary>
    /// Looks `key` up for `culture`, walking the resource manager's parent chain
    /// and finally its invariant set. A key the set does not carry is returned
    /// as is.
    /// </summary>
    public string Get(string key, CultureInfo culture)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(culture);

        return Resources.GetString(key, culture) ?? key;
    }

    /// <summary>
    /// Formats a resource carrying `{0}` placeholders with `culture`.
    /// </summary>
    public string Format(string key, CultureInfo culture, params object[] args) =>
        string.Format(culture, Get(key, culture), args);

    /// <summary>The same key in both shipped languages, as a summary line.</summary>
    public SummaryLine Label(string key) => new(Get(key, TrayText.Slovak), Get(key, TrayText.English));

    public override string ToString() => Name;
}
