using Lanmedor.Tray.Core.Services;
namespace Lanmedor.Tray.Core.ViewModels.Setup;
/// <summary>One hired company the operator can import into, plus whether it is a sandbox
/// connection.</summary>
public sealed record SetupCompanyRow(string CompanyId, string Detail, bool IsSandbox);
