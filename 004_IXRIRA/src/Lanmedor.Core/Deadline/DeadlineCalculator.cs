namespace Lanmedor.Core.Deadline;

/// <summary>Whether a document without a document id must be warned about now.</summary>
/// <param name="WarnNow">Whether less than <see cref="DeadlineCalculator.WarnBefore"/> is left.</param>
public readonly record struct DeadlineCheck(bool WarnNow);

/// <summary>The C2 delivery deadline: a document must reach the recipient's access point by the
/// end of the <see cref="DeliveryDays"/>th day after its issue date, in the installation's own
/// time zone; a document whose issue date cannot be read counts from the day it was created.</summary>
public sealed class DeadlineCalculator(TimeProvider clock, TimeZoneInfo zone)
{
    /// <summary>The calendar days after the issue date the document has to arrive.</summary>
    public const int DeliveryDays = 5;

    /// <summary>How long before the deadline the warning is due.</summary>
    public static readonly TimeSpan WarnBefore = TimeSpan.FromDays(1);

    public DeadlineCheck Evaluate(DateOnly? issueDate, DateTimeOffset createdAtUtc)
    {
        var day = issueDate ?? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(createdAtUtc, zone).DateTime);
        var endLocal = day.AddDays(DeliveryDays + 1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        var deadline = new DateTimeOffset(endLocal, zone.GetUtcOffset(endLocal)).ToUniversalTime();
        return new DeadlineCheck(clock.GetUtcNow() >= deadline - WarnBefore);
    }
}
