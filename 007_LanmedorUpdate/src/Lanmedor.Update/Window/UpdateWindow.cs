using System;

namespace Lanmedor.Update.Window;

// Knob: update-distribution 03 — nightly apply window, local per-machine zone.

/// <summary>Pure same-day-or-wrap window membership over injected local clock.</summary>
public static class UpdateWindow
{
    public static bool IsWithin(TimeOnly startLocal, TimeOnly endLocal, DateTimeOffset nowUtc, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var local = TimeZoneInfo.ConvertTime(nowUtc, zone);
        var now = TimeOnly.FromDateTime(local.DateTime);
        if (startLocal <= endLocal)
            return now >= startLocal && now < endLocal;
        return now >= startLocal || now < endLocal;
    }
}
