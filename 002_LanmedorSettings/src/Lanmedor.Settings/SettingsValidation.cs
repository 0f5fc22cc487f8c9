using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;

namespace Lanmedor.Settings;

/// <summary>The violations found while validating one settings snapshot.</summary>
public sealed class SettingsInvalidException : Exception
{
    /// <summary>An exception without errors.</summary>
    public SettingsInvalidException() : this(Array.Empty<SettingsError>())
    {
    }

    /// <summary>A custom message; <see cref="Errors"/> is empty.</summary>
    public SettingsInvalidException(string message)
        : base(message) => Errors = Array.Empty<SettingsError>();

    /// <summary>A custom message with inner exception; <see cref="Errors"/> is empty.</summary>
    public SettingsInvalidException(string message, Exception innerException)
        : base(message, innerException) => Errors = Array.Empty<SettingsError>();

    /// <summary>The message lists every error as `code@field`.</summary>
    public SettingsInvalidException(IReadOnlyList<SettingsError> errors)
        : base("Settings are invalid: " + string.Join(", ", errors.Select(e => $"{e.Code}@{e.Field}")))
    {
        Errors = errors;
    }

    /// <summary>The collected errors.</summary>
    public IReadOnlyList<SettingsError> Errors { get; }
}
