namespace Lanmedor.Settings;

/// <summary>
/// One difference between two setting snapshots, with its summary line and, where it
/// concerns a single company, that company's id.
/// </summary>
internal sealed record SettingChange(string Category, string Field, string Old, string New, SummaryLine Line, string? CompanyId = null);
