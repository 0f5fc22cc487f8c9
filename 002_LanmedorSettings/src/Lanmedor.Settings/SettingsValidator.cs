using System.Globalization;
using System.Text.RegularExpressions;
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core.Naming;
using static Lanmedor.Settings.SettingsErrorCodes;

namespace Lanmedor.Settings;

/// <summary>
/// The semantic rules of a settings document; the <c>rp-settings.v1</c> schema checks its shape.
/// Every error names its field by its JSON path, array positions as indices: <c>root</c>,
/// <c>server.baseUrl</c>, <c>companies[1].branches[0].dic</c>, <c>routing[2].participantId</c>.
/// A repeated company, branch or participant is reported at its later position.
/// </summary>
public static partial class SettingsValidator
{
    private const int MinScanIntervalSeconds = 5;
    private const int MaxScanIntervalSeconds = 30;
    private const int MinRetryCap = 10;
    private const int MaxRetryCap = 2000;
    private const int MinSseMaxCompanies = 0;
    private const int MaxSseMaxCompanies = 50;

    /// <summary>The time format of the update window's ends (local time, 24 h).</summary>
    private const string WindowTimeFormat = "HH:mm";

    /// <summary>Every rule violation of <paramref name="settings"/>; empty when it is valid.</summary>
    public static IReadOnlyList<SettingsError> Validate(RpSettingsV1 settings, SettingsValidationOptions options)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(options);
        var errors = new List<SettingsError>();
        void Add(string code, string field) => errors.Add(new SettingsError(code, field));

        if (!string.Equals(settings.SchemaVersion, RpSettingsV1.CurrentSchemaVersion, StringComparison.Ordinal))
            Add(SchemaVersion, "schemaVersion");
        if (settings.SettingsVersion < 0)
            Add(SettingsVersionInvalid, "settingsVersion");

        if (RootProblem(settings.Root, RootInvalid) is { } root)
            Add(root, "root");
        if (RootProblem(settings.PendingRoot, PendingRootInvalid) is { } pending)
            Add(pending, "pendingRoot");
        else if (settings.PendingRoot is not null && settings.Root is not null
                 && string.Equals(Trimmed(settings.PendingRoot), Trimmed(settings.Root), StringComparison.OrdinalIgnoreCase))
            Add(PendingRootSameAsRoot, "pendingRoot");

        if (UrlProblem(settings.Server.BaseUrl, options) is { } baseUrl)
            Add(baseUrl, "server.baseUrl");
        if (UrlProblem(settings.Server.PortalUrl, options) is { } portalUrl)
            Add(portalUrl, "server.portalUrl");

        var companyIds = new HashSet<string>(StringComparer.Ordinal);
        var branches = new HashSet<(ModuleId, string)>();
        for (int i = 0; i < settings.Companies.Count; i++)
        {
            var company = settings.Companies[i];
            var path = Indexed("companies", i);
            if (company.CompanyId is null || !CompanyIdForm().IsMatch(company.CompanyId))
                Add(CompanyIdInvalid, path + ".companyId");
            else if (!companyIds.Add(company.CompanyId))
                Add(CompanyDuplicate, path + ".companyId");

            if (company.Branches.Count == 0)
                Add(CompanyNoBranches, path + ".branches");
            for (int j = 0; j < company.Branches.Count; j++)
            {
                var branch = company.Branches[j];
                var branchPath = path + "." + Indexed("branches", j);
                // A module's DIC names one OUTBOUND folder, so it belongs to one company only.
                if (!Lanmedor.FileContract.FileContractOptions.IsDic(branch.Dic))
                    Add(BranchDicInvalid, branchPath + ".dic");
                else if (!branches.Add((branch.Module, branch.Dic)))
                    Add(BranchDuplicate, branchPath);
            }
        }

        var participants = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < settings.Routing.Count; i++)
        {
            var rule = settings.Routing[i];
            var path = Indexed("routing", i);
            if (!IsParticipantId(rule.ParticipantId))
                Add(RoutingParticipantInvalid, path + ".participantId");
            else if (!participants.Add(rule.ParticipantId))
                Add(RoutingParticipantDuplicate, path + ".participantId");

            // Only the modules that receive documents take inbound routing.
            if (rule.Module is not (ModuleId.PU or ModuleId.JU))
                Add(RoutingModuleNotInbound, path + ".module");
            else if (!settings.Companies.Any(c => string.Equals(c.CompanyId, rule.CompanyId, StringComparison.Ordinal)
                         && c.Branches.Any(b => b.Module == rule.Module && string.Equals(b.Dic, rule.Dic, StringComparison.Ordinal))))
                Add(RoutingTargetUnknown, path);
        }

        if (settings.ScanIntervalSeconds is < MinScanIntervalSeconds or > MaxScanIntervalSeconds)
            Add(ScanIntervalOutOfRange, "scanIntervalSeconds");
        if (settings.RetryCap is < MinRetryCap or > MaxRetryCap)
            Add(RetryCapOutOfRange, "retryCap");
        if (settings.SseMaxCompanies is < MinSseMaxCompanies or > MaxSseMaxCompanies)
            Add(SseCapOutOfRange, "sseMaxCompanies");

        // Percents are fractions; critical is the lower bar of free space.
        var disk = settings.Disk;
        if (!IsFraction(disk.WarningPercent) || !IsFraction(disk.CriticalPercent)
            || disk.WarningBytes < 0 || disk.CriticalBytes < 0
            || disk.CriticalPercent > disk.WarningPercent || disk.CriticalBytes > disk.WarningBytes)
            Add(DiskThresholdsInvalid, "disk");

        // An equal pair is allowed: what it means is the update window's own rule.
        if (!TryParseWindowTime(settings.Update.WindowStart, out _))
            Add(UpdateWindowInvalid, "update.windowStart");
        if (!TryParseWindowTime(settings.Update.WindowEnd, out _))
            Add(UpdateWindowInvalid, "update.windowEnd");

        return errors;
    }

    /// <summary>
    /// <c>root_mapped_drive</c> for a root or pending root that the proposal sets to a drive letter
    /// the service does not see as a local drive. A root the committed document already holds is
    /// not judged again.
    /// </summary>
    public static IEnumerable<SettingsError> CheckRootDrives(
        RpSettingsV1 current, RpSettingsV1 proposed, IRootDriveProbe drives)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(proposed);
        ArgumentNullException.ThrowIfNull(drives);
        if (OnForeignDrive(current.Root, proposed.Root, drives))
            yield return new SettingsError(RootMappedDrive, "root");
        if (OnForeignDrive(current.PendingRoot, proposed.PendingRoot, drives))
            yield return new SettingsError(RootMappedDrive, "pendingRoot");
    }

    /// <summary>Parses an update window end, exactly <c>HH:mm</c>.</summary>
    public static bool TryParseWindowTime(string? text, out TimeOnly time)
        => TimeOnly.TryParseExact(text, WindowTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    private static bool OnForeignDrive(string? committed, string? proposed, IRootDriveProbe drives)
        => proposed is { Length: >= 2 }
           && char.IsAsciiLetter(proposed[0]) && proposed[1] == ':'
           && !string.Equals(committed, proposed, StringComparison.Ordinal)
           && drives.Classify(char.ToUpperInvariant(proposed[0])) != RootDriveKind.Local;

    /// <summary>The code for an unusable root, or null. A missing root is no error.</summary>
    private static string? RootProblem(string? root, string invalid)
    {
        if (root is null) return null;
        if (string.IsNullOrWhiteSpace(root) || root.Any(char.IsControl)
            || root.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(root))
            return invalid;

        // Device and extended-length paths, relative segments, segments Windows would trim, wildcards,
        // stream names and device names are path forms a root may not take.
        if (root.StartsWith(@"\\?\", StringComparison.Ordinal) || root.StartsWith(@"\\.\", StringComparison.Ordinal)
            || root.StartsWith("//?/", StringComparison.Ordinal) || root.StartsWith("//./", StringComparison.Ordinal))
            return RootPathFormRefused;
        bool unc = root.StartsWith(@"\\", StringComparison.Ordinal) || root.StartsWith("//", StringComparison.Ordinal);
        var segments = root.Split('\\', '/').Where(s => s.Length > 0).ToList();
        if (unc && segments.Count < 2) return invalid;
        bool drive = !unc && root.Length >= 2 && char.IsAsciiLetter(root[0]) && root[1] == ':';
        foreach (var segment in drive ? segments.Skip(1) : segments)
        {
            if (segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ')
                || segment.IndexOfAny(['*', '?', ':']) >= 0 || FileNaming.IsReservedDeviceName(segment))
                return RootPathFormRefused;
        }
        return null;
    }

    private static string Trimmed(string path) => path.TrimEnd('\\', '/');

    private static string? UrlProblem(string? url, SettingsValidationOptions options)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.IdnHost.Length == 0 || uri.UserInfo.Length > 0)
            return ServerUrlInvalid;
        return uri.Scheme == Uri.UriSchemeHttp && !options.AllowDevHostHttp ? ServerUrlNotHttps : null;
    }

    private static bool IsParticipantId(string? id)
        => !string.IsNullOrWhiteSpace(id) && id.Length <= 200
           && string.Equals(id, id.Trim(), StringComparison.Ordinal) && !id.Any(char.IsControl);

    private static bool IsFraction(double value) => value is >= 0 and <= 1;

    private static string Indexed(string array, int index)
        => array + "[" + index.ToString(CultureInfo.InvariantCulture) + "]";

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex CompanyIdForm();
}
