using Lanmedor.Core.Domain;

namespace Lanmedor.Api.Limits;

/// <summary>
/// The per-hour bucket table: submit companyMode=1 120/h, otherwise 600/h; outbound reads 600/h;
/// feed 120/h; pull 3600/h; inbound XML decodes 120/h; meta 120/h; account identity 60/h; updates
/// manifest 24/h, package 6/h; stream opens 60/h.
/// </summary>
public static class ServerBuckets
{
    /// <summary>The per-hour ceiling of <paramref name="bucket"/> for the fixed company mode.</summary>
    public static int PerHour(BudgetBucket bucket, CompanyMode mode) => bucket switch
    {
        BudgetBucket.Submit => mode == CompanyMode.Sandbox ? 120 : 600,
        BudgetBucket.OutboundRead => 600,
        BudgetBucket.Feed => 120,
        BudgetBucket.Pull => 3600,
        BudgetBucket.InboundXml => 120,
        BudgetBucket.Meta => 120,
        BudgetBucket.Identity => 60,
        BudgetBucket.UpdateManifest => 24,
        BudgetBucket.UpdatePackage => 6,
        BudgetBucket.StreamOpen => 60,
        _ => throw new ArgumentOutOfRangeException(nameof(bucket), bucket, null),
    };
}
