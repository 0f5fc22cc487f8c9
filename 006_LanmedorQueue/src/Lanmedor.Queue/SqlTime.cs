using System.Globalization;

namespace Lanmedor.Queue;

/// <summary>
/// The one text form of instants in <c>queue.db</c>: fixed-width UTC, so that SQL compares them
/// as text in time order (<c>completed_at_utc &lt;= $cutoff</c>).
/// </summary>
internal static class SqlTime
{
    private const string Pattern = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    public static string Format(DateTimeOffset value) =>
        value.UtcDateTime.ToString(Pattern, CultureInfo.InvariantCulture);

    public static DateTimeOffset Parse(string value) =>
        DateTimeOffset.ParseExact(value, Pattern, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
}
