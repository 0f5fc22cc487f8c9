using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Lanmedor.Core.Domain;

namespace Lanmedor.Core.Identity;

/// <summary>
/// The key a <c>status_events</c> row is deduplicated by (ENGINEERING §6.6,
/// INVARIANTS I-21). A row exists once per <c>(company, key)</c> and the store's
/// partial unique index on that key makes replay a no-op.
///
/// <para>Both methods exist for one reason: re-delivery must reproduce the
/// key. A row timed by a wall clock would emit a second event for the same
/// transition on every retry. For the same reason the sequence comes from the
/// <i>caller</i>, out of the stored history (INVARIANTS I-24). Each takes the
/// company explicitly and relies on no ambient state (I-16).</para>
///
/// Hashed rather than nested: the field is one index-friendly string shared along
/// the whole pipeline (ENGINEERING §5.1), and hexadecimal is safe in a query string
/// and a URI. The inputs are joined with the ASCII unit separator, a character
/// none of them is expected to contain.
/// </summary>
public static class StatusEventId
{
    // ASCII unit separator, escaped so the source holds no invisible character.
    // Without one, (a, bc, d) and (ab, c, d) would hash the same.
    private const char UnitSeparator = '\u001F';

    /// <summary>
    /// An event with no "before": XML seen, XSD pass, handoff (PRODUCT §11, §17.2).
    /// Discriminated by <paramref name="sequence"/>.
    /// </summary>
    public static string ForState(
        string companyId,
        string documentIdOrIdempotencyKey,
        Axis axis,
        int sequence)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentException.ThrowIfNullOrEmpty(documentIdOrIdempotencyKey);
        // Sequences start at one.
        ArgumentOutOfRangeException.ThrowIfLessThan(sequence, 1);

        return Hash(
            companyId,
            documentIdOrIdempotencyKey,
            WireNames.ToWire(axis),
            sequence.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A warning is not a transition, so it has no position in the document's
    /// chain. Keyed by <c>(company, reason_code, observed_at)</c>; the timestamp
    /// distinguishes two real occurrences.
    /// </summary>
    public static string ForWarning(string companyId, string reasonCode, DateTimeOffset observedAtUtc)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        ArgumentException.ThrowIfNullOrEmpty(reasonCode);
        // Formatted through RpTime, so two occurrences that share an instant also
        // share the text.
        return Hash(companyId, reasonCode, RpTime.FormatUtc(observedAtUtc));
    }

    private static string Hash(params string[] fields)
    {
        var canonical = Encoding.UTF8.GetBytes(string.Join(UnitSeparator, fields));
        return Convert.ToHexStringLower(SHA256.HashData(canonical));
    }
}
