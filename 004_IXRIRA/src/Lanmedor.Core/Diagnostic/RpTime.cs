using System.Globalization;

namespace Lanmedor.Core;

/// <summary>UTC formatting for the diagnostic report's timestamps, taken from an
/// offset-aware <see cref="DateTimeOffset"/>.</summary>
public static class RpTime
{
    /// <summary>Formats <paramref name="instant"/> as UTC: <c>yyyy-MM-ddTHH:mm:ssZ</c>. The
    /// format is exactly 20 characters with a trailing <c>Z</c>.</summary>
    public static string FormatUtc(DateTimeOffset instant) =>
        instant.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Formats <paramref name="instant"/> as UTC without separators:
    /// <c>yyyyMMddTHHmmssZ</c>, 16 characters, sortable at second precision.</summary>
    public static string FormatUtcCompact(DateTimeOffset instant) =>
        instant.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
}
