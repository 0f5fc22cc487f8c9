using System.Windows;
using Lanmedor.Tray.Core.Services;

namespace Lanmedor.Tray.Views;

/// <summary>
/// Tone for any element as an attached property, so a value converter can render the element by its status tone.
/// </summary>
internal static class Tone
{
    /// <summary>The attached property — `StatusTone.Neutral` by default.</summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached(
        "Value",
        typeof(StatusTone),
        typeof(Tone),
        new FrameworkPropertyMetadata(StatusTone.Neutral));

    /// <summary>Reads the element's tone.</summary>
    public static StatusTone GetValue(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The cast cannot fail because the property is registered as StatusTone; an element never
        // set returns Neutral.
        return (StatusTone)element.GetValue(ValueProperty);
    }

    /// <summary>Sets the element's tone.</summary>
    public static void SetValue(DependencyObject element, StatusTone value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ValueProperty, value);
    }
}
