namespace Lanmedor.Settings;

/// <summary>One semantic change projected from an effective diff.</summary>
public sealed record ActionChange(
    string Category, string Field, string? Old, string? New, SummaryLine Line, string? CompanyId = null);
