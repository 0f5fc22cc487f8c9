/*
 * Holds one probe result already localized for display. Each Has flag is true only when its text
 * is neither null nor empty, which lets a view hide blank lines.
 */
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Setup;
namespace Lanmedor.Tray.Core.ViewModels.Setup;
/// <summary>One probe line, already in the operator's language.</summary>
public sealed record ConnectionCheckRow(string Title, string Detail, string Reason, string Remedy, StatusTone Tone)
{
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
    public bool HasReason => !string.IsNullOrEmpty(Reason);
    public bool HasRemedy => !string.IsNullOrEmpty(Remedy);
}
