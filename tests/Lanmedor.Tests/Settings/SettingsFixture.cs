/*
 * Gives each test its own temporary data root, with a settings store, change log and change
 * service wired over the real file system, an in-memory secret store and a fake clock. The store
 * and the log share one PhysicalFileSystem instance. The service is seeded from Valid(), not from
 * disk. The static builders and Anna are imported by the test classes through using static.
 * Dispose stops the service before deleting the data root.
 */
using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Settings;
using Microsoft.Extensions.Time.Testing;

namespace Lanmedor.Tests.Settings;

/// <summary>A temporary data root with the settings store, change log and change service over it.</summary>
internal sealed class SettingsFixture : IDisposable
{
    /// <summary>
    /// Used only as the documents' Root value; the fixture never creates this directory.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "rp-root"));

    /// <summary>
    /// The default proposer, marked as managing the installation.
    /// </summary>
    public static readonly ChangeActor Anna = new(@"PC\anna", "PC", "S-1-5-21-1-2-3-1001") { ManagesInstallation = true };

    public SettingsFixture(Func<string, CancellationToken, Task<string?>>? breakerReset = null)
    {
        // A unique subdirectory per fixture keeps tests running in parallel from sharing files.
        DataRoot = Directory.CreateTempSubdirectory("rp-settings-").FullName;
        // The engine creates its directories at start.
        Directory.CreateDirectory(Path.Join(DataRoot, "config"));
        // Production options apply the strict rules, for example refusing a plain-HTTP server URL.
        Store = new SettingsStore(Files, Path.Join(DataRoot, "config"), SettingsValidationOptions.Production);
        Log = new ChangeLog(Files, Path.Join(DataRoot, "changelog"));
        Service = new SettingsChangeService(Valid(), Store, Log, Secrets, Time, breakerReset: breakerReset);
    }

    public string DataRoot { get; }

    public PhysicalFileSystem Files { get; } = new();

    /// <summary>
    /// A fixed starting instant keeps proposal expiry deterministic; tests move it only through
    /// Advance.
    /// </summary>
    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2026, 3, 14, 9, 0, 0, TimeSpan.Zero));

    public MemorySecrets Secrets { get; } = new();

    public SettingsStore Store { get; }

    public ChangeLog Log { get; }

    public SettingsChangeService Service { get; }

    /// <summary>A valid document: two companies, one inbound rule.</summary>
    public static RpSettingsV1 Valid() => SettingsDefaults.Create("https://rp.example/", "https://portal.example/") with
    {
        Root = Root,
        Companies = [Company("C1", "2020000001"), Company("C2", "2020000002")],
        Routing = [Rule("0245:2020000001", "C1", ModuleId.PU, "2020000001")],
    };

    public static CompanySettingsV1 Company(string id, string dic, ModuleId module = ModuleId.PU) => new()
    {
        CompanyId = id,
        Mode = CompanyMode.Live,
        Branches = [new BranchSettingsV1 { Module = module, Dic = dic }],
    };

    public static RoutingRuleV1 Rule(string participant, string company, ModuleId module, string dic) => new()
    {
        ParticipantId = participant, CompanyId = company, Module = module, Dic = dic, Active = true,
    };

    /// <summary>
    /// Each file in the change log directory holds one JSON entry per line; all files are read and
    /// every line is parsed into an entry.
    /// </summary>
    public IReadOnlyList<ChangeLogEntryV1> LogRows() =>
    [
        .. Files.ListFiles(Log.DirectoryPath)
            .SelectMany(File.ReadAllLines)
            .Select(line => SettingsJson.DeserializeLine(System.Text.Encoding.UTF8.GetBytes(line))),
    ];

    public void Dispose()
    {
        // The service is disposed before its directory is deleted.
        Service.Dispose();
        Directory.Delete(DataRoot, recursive: true);
    }

    /// <summary>The raw key store: company id to stored key.</summary>
    internal sealed class MemorySecrets : ISecretStore
    {
        /// <summary>
        /// Ordinal comparison, so company ids match case-sensitively.
        /// </summary>
        public Dictionary<string, SecretString> Keys { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Unknown companies yield null rather than an exception.
        /// </summary>
        public Task<SecretString?> GetAsync(string companyId, CancellationToken cancellationToken)
            => Task.FromResult(Keys.GetValueOrDefault(companyId));

        public Task SetAsync(string companyId, SecretString secret, CancellationToken cancellationToken)
        {
            Keys[companyId] = secret;
            return Task.CompletedTask;
        }

        public Task DeleteAsync(string companyId, CancellationToken cancellationToken)
        {
            Keys.Remove(companyId);
            return Task.CompletedTask;
        }
    }
}
