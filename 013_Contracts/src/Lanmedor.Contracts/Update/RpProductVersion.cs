using System.Globalization;

namespace Lanmedor.Contracts.Update;

/// <summary>A product version: exactly three numeric parts, <c>major.minor.build</c>, as the MSI
/// ProductVersion and the update manifest spell it. Ordered part by part.</summary>
public readonly record struct RpProductVersion(int Major, int Minor, int Build) : IComparable<RpProductVersion>
{
    public static bool TryParse(string? text, out RpProductVersion version)
    {
        version = default;
        var parts = text?.Split('.');
        if (parts is not { Length: 3 } || !TryPart(parts[0], out var major) || !TryPart(parts[1], out var minor)
            || !TryPart(parts[2], out var build))
        {
            return false;
        }

        version = new RpProductVersion(major, minor, build);
        return true;
    }

    public int CompareTo(RpProductVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major)
        : Minor != other.Minor ? Minor.CompareTo(other.Minor)
        : Build.CompareTo(other.Build);

    public static bool operator <(RpProductVersion left, RpProductVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(RpProductVersion left, RpProductVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(RpProductVersion left, RpProductVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(RpProductVersion left, RpProductVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Build}");

    private static bool TryPart(string part, out int value) =>
        int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value) && part.Length is > 0 and <= 9;
}

/// <summary>The update channel names.</summary>
public static class UpdateContract
{
    public const string StableChannel = "stable";
}
