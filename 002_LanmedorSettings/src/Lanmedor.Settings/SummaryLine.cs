namespace Lanmedor.Settings;

/// <summary>One text in both cultures: Slovak first, English second.</summary>
public readonly record struct SummaryLine(string Sk, string En);
