/*
 * Checks the settings validator rule by rule. Each named edit breaks one rule of the valid fixture
 * document, and the theory expects exactly that rule's code and field path, or no error at all.
 * The same edited document also goes through the JSON schema, which must accept anything the rules
 * accept. Further tests cover the option that relaxes production rules, the check that a new root
 * sits on a drive classified as local, and the exact HH:MM form of update window times.
 */
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Settings;
using static Lanmedor.Tests.Settings.SettingsFixture;

namespace Lanmedor.Tests.Settings;

public sealed class SettingsValidatorTests
{
    /// <summary>
    /// Each edit changes one property of a valid document through with-expressions, so a correct
    /// validator reports only the rule that edit targets.
    /// </summary>
    private static readonly Dictionary<string, Func<RpSettingsV1, RpSettingsV1>> Edits = new()
    {
        ["relative root"] = s => s with { Root = "rp" },
        ["climbing root"] = s => s with { Root = Path.Join(Root, "..", "x") },
        ["device root"] = s => s with { Root = Path.Join(Root, "NUL") },
        ["pending is root"] = s => s with { PendingRoot = Root + Path.DirectorySeparatorChar },
        ["http server"] = s => s with { Server = s.Server with { BaseUrl = "http://rp.example/" } },
        ["ftp portal"] = s => s with { Server = s.Server with { PortalUrl = "ftp://rp.example/" } },
        ["bad company id"] = s => s with { Companies = [s.Companies[0], s.Companies[1] with { CompanyId = "a b" }] },
        ["repeated company"] = s => s with { Companies = [s.Companies[0], Company("C1", "2020000009")] },
        ["no branches"] = s => s with { Companies = [s.Companies[0], s.Companies[1] with { Branches = [] }] },
        ["bad dic"] = s => s with { Companies = [s.Companies[0], Company("C2", "20200000x2")] },
        ["shared branch"] = s => s with { Companies = [s.Companies[0], Company("C2", "2020000001")] },
        ["blank participant"] = s => s with { Routing = [s.Routing[0] with { ParticipantId = " " }] },
        ["repeated participant"] = s => s with { Routing = [s.Routing[0], s.Routing[0]] },
        ["outbound-only module"] = s => s with { Companies = [s.Companies[0], Company("C2", "2020000002", ModuleId.SKLD)], Routing = [Rule("0245:2", "C2", ModuleId.SKLD, "2020000002")] },
        ["unknown target"] = s => s with { Routing = [Rule("0245:2", "C2", ModuleId.JU, "2020000002")] },
        ["scan too short"] = s => s with { ScanIntervalSeconds = 4 },
        ["retry cap too high"] = s => s with { RetryCap = 2001 },
        ["too many streams"] = s => s with { SseMaxCompanies = 51 },
        ["critical above warning"] = s => s with { Disk = s.Disk with { CriticalBytes = s.Disk.WarningBytes + 1 } },
        ["percent over one"] = s => s with { Disk = s.Disk with { WarningPercent = 10 } },
        ["window end 24:00"] = s => s with { Update = s.Update with { WindowEnd = "24:00" } },
        ["equal window"] = s => s with { Update = s.Update with { WindowEnd = s.Update.WindowStart } },
        ["new version"] = s => s with { SchemaVersion = "1.1" },
    };

    /// <summary>
    /// Traced examples: "repeated company" adds a second C1, so the later entry (companies[1]) is
    /// blamed. "shared branch" gives C2 the DIC and PU module of C1's branch. "percent over one"
    /// sets 10 where percents are fractions such as 0.15. "equal window" (start equal to end) is
    /// accepted.
    /// </summary>
    [Theory]
    [InlineData("relative root", "root_invalid", "root")]
    [InlineData("climbing root", "root_path_form_refused", "root")]
    [InlineData("device root", "root_path_form_refused", "root")]
    [InlineData("pending is root", "pending_root_same_as_root", "pendingRoot")]
    [InlineData("http server", "server_url_not_https", "server.baseUrl")]
    [InlineData("ftp portal", "server_url_invalid", "server.portalUrl")]
    [InlineData("bad company id", "company_id_invalid", "companies[1].companyId")]
    [InlineData("repeated company", "company_duplicate", "companies[1].companyId")]
    [InlineData("no branches", "company_no_branches", "companies[1].branches")]
    [InlineData("bad dic", "branch_dic_invalid", "companies[1].branches[0].dic")]
    [InlineData("shared branch", "branch_duplicate", "companies[1].branches[0]")]
    [InlineData("blank participant", "routing_participant_invalid", "routing[0].participantId")]
    [InlineData("repeated participant", "routing_participant_duplicate", "routing[1].participantId")]
    [InlineData("outbound-only module", "routing_module_not_inbound", "routing[0].module")]
    [InlineData("unknown target", "routing_target_unknown", "routing[0]")]
    [InlineData("scan too short", "scan_interval_out_of_range", "scanIntervalSeconds")]
    [InlineData("retry cap too high", "retry_cap_out_of_range", "retryCap")]
    [InlineData("too many streams", "sse_cap_out_of_range", "sseMaxCompanies")]
    [InlineData("critical above warning", "disk_thresholds_invalid", "disk")]
    [InlineData("percent over one", "disk_thresholds_invalid", "disk")]
    [InlineData("window end 24:00", "update_window_invalid", "update.windowEnd")]
    [InlineData("new version", "settings_schema_version", "schemaVersion")]
    [InlineData("equal window", null, null)]
    public void Each_rule_names_its_code_and_field_and_the_schema_agrees(string edit, string? code, string? field)
    {
        var settings = Edits[edit](Valid());

        var errors = SettingsValidator.Validate(settings, SettingsValidationOptions.Production);

        // Expects exactly one error, or none; a side effect of the edit that trips another rule
        // fails the test.
        Assert.Equal(code is null ? [] : [new SettingsError(code, field!)], errors);
        // What the rules accept the schema accepts; a bound the schema holds as well refuses there too.
        var schema = SettingsSchema.Validate(SettingsJson.Serialize(settings));
        // The schema may pass a document the rules refuse, but never refuse one the rules accept.
        // The failing location is the assertion message.
        Assert.True(schema.IsValid || code is not null, schema.FailedLocation);
    }

    [Fact]
    public void Plain_http_and_the_defaults_are_rule_checked_by_their_options()
    {
        // With AllowDevHostHttp the plain-HTTP base URL passes the rules. The unmodified defaults
        // pass both the rules and the schema.
        var http = Edits["http server"](Valid());

        Assert.Empty(SettingsValidator.Validate(http, new SettingsValidationOptions(AllowDevHostHttp: true)));
        Assert.Empty(SettingsValidator.Validate(
            SettingsDefaults.Create("https://rp.example/", "https://portal.example/"), SettingsValidationOptions.Production));
        Assert.True(SettingsSchema.Validate(SettingsJson.Serialize(
            SettingsDefaults.Create("https://rp.example/", "https://portal.example/"))).IsValid);
    }

    /// <summary>
    /// Only a changed root is checked. A new Z: root (classified Remote) or Q: root (Unknown) is
    /// refused. The same Z: root as already committed passes, C: is Local, and a UNC path has no
    /// drive letter to classify.
    /// </summary>
    [Theory]
    [InlineData(null, @"Z:\rp", "root")]
    [InlineData(@"Z:\rp", @"Z:\rp", null)]
    [InlineData(null, @"C:\rp", null)]
    [InlineData(null, @"Q:\rp", "root")]
    [InlineData(null, @"\\server\share\rp", null)]
    public void A_new_root_on_a_drive_the_service_does_not_see_as_local_is_refused(string? committed, string proposed, string? field)
    {
        // Current and proposed documents differ only in Root.
        var current = Valid() with { Root = committed };

        var errors = SettingsValidator.CheckRootDrives(current, current with { Root = proposed }, new Drives());

        Assert.Equal(field is null ? [] : [new SettingsError("root_mapped_drive", field)], errors);
    }

    /// <summary>
    /// Hours must have two digits and run 00–23, with no surrounding whitespace.
    /// </summary>
    [Theory]
    [InlineData("22:00", true)]
    [InlineData("00:59", true)]
    [InlineData("7:00", false)]
    [InlineData("24:00", false)]
    [InlineData(" 22:00", false)]
    public void Window_times_are_exactly_hours_and_minutes(string text, bool valid)
        => Assert.Equal(valid, SettingsValidator.TryParseWindowTime(text, out _));

    /// <summary>C: is local, Z: a network drive, every other letter unknown.</summary>
    internal sealed class Drives : IRootDriveProbe
    {
        /// <summary>
        /// Maps only the letters the theory uses; every other letter falls through to Unknown.
        /// </summary>
        public RootDriveKind Classify(char driveLetter) => driveLetter switch
        {
            'C' => RootDriveKind.Local,
            'Z' => RootDriveKind.Remote,
            _ => RootDriveKind.Unknown,
        };
    }
}
