using System.Text.Json;
using Lanmedor.Contracts.Settings;
using Lanmedor.Settings;

namespace Lanmedor.Tray.Core.ViewModels.Settings;

/// <summary>
/// The checks a lane runs on its own proposal before the service sees it, the same
/// rules the service applies: <see cref="SettingsValidator"/> for semantic limits
/// and the committed JSON Schema for shape. The lane only reports what it finds;
/// refusing the proposal is the service's job.
/// </summary>
public static class SettingsCheck
{
    /// <summary>Errors in <paramref name="proposed"/> that <paramref name="baseline"/> did not have.</summary>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static IReadOnlyList<SettingsError> NewErrors(RpSettingsV1 baseline, RpSettingsV1 proposed)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(proposed);

        // An error counts as new unless an equal one is in the baseline's list.
        var before = Errors(baseline).ToHashSet();
        return [.. Errors(proposed).Where(error => !before.Contains(error))];
    }

    /// <summary>Semantic and schema errors for <paramref name="settings"/>; empty when valid.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="settings"/> is <see langword="null"/>.</exception>
    public static IReadOnlyList<SettingsError> Errors(RpSettingsV1 settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var semantic = SettingsValidator.Validate(settings, SettingsValidationOptions.Production);
        // The schema is checked only when the semantic checks pass, so at most one kind of error
        // is returned.
        if (semantic.Count > 0)
        {
            return semantic;
        }

        var schema = SettingsSchema.Validate(SettingsJson.Serialize(settings));
        return schema.IsValid
            ? []
            : [new SettingsError(
                "settings_schema_invalid",
                schema.FailedLocation ?? schema.FailedKeyword ?? string.Empty)];
    }

    /// <summary>Whether two settings differ at all, by their canonical form.</summary>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static bool Differs(RpSettingsV1 a, RpSettingsV1 b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Compares the serialized text character by character. Anything the serializer writes
        // counts as a difference, and anything it leaves out does not.
        return !SettingsJson.Serialize(a).AsSpan().SequenceEqual(SettingsJson.Serialize(b));
    }
}
