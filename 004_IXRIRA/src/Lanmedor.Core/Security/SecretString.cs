using System.Diagnostics;

namespace Lanmedor.Core;

/// <summary>
/// A credential-bearing string kept in one place. The container's <see cref="ToString"/>
/// is redacted, so an accidental interpolation takes the mask instead; the deliberate read
/// of the raw text goes through <see cref="Reveal"/>, which keeps that reveal greppable.
/// </summary>
[DebuggerDisplay("***")]
public sealed class SecretString
{
    /// <summary>
    /// Only Reveal exposes this text; ToString and the debugger display show the mask.
    /// </summary>
    private readonly string _value;

    /// <summary>Wraps a non-empty secret.</summary>
    /// <param name="value">The secret text.</param>
    public SecretString(string value)
    {
        // Null or empty is rejected, so Reveal always returns at least one character.
        ArgumentException.ThrowIfNullOrEmpty(value);
        _value = value;
    }

    /// <summary>The raw text — for the one consumer that authenticates with it.</summary>
    /// <returns>The underlying secret text.</returns>
    public string Reveal() => _value;

    /// <inheritdoc />
    public override string ToString() => "***";
}
