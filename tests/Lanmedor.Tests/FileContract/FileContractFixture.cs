/*
 * Builds a separate contract tree for each test under a new temporary folder. The tree has one
 * company with a PU branch and a SKLD branch, and a layout set to UTC. The constructor creates the
 * contract root, builds the layout over it and asserts that the tree guard accepts it, so later
 * helpers can rely on the folder structure being there. Static helpers produce a minimal UBL
 * invoice and a manifest JSON. The instance helpers drop files into the PU branch's OUTBOUND
 * folder and run pickup and archiving in the same order the outbound round uses. The clock stays
 * at 2025-03-01 10:00 UTC until a test advances it.
 */
using System.Text;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.FileContract;
using Microsoft.Extensions.Time.Testing;

namespace Lanmedor.Tests.FileContract;

/// <summary>A contract root and data root under a temporary folder, one company with a PU and a SKLD branch.</summary>
public sealed class FileContractFixture : IDisposable
{
    public const string Dic = "2020123456";
    public const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each fixture gets its own folder and
    /// parallel tests never share files.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "fc-" + Guid.NewGuid().ToString("N"));

    public FileContractFixture()
    {
        Directory.CreateDirectory(Path.Join(_temp, "erp"));
        // The PU branch uses the Dic constant that the helpers and assertions use; the SKLD branch
        // has a separate number and is checked only by the tree test.
        Company = new Company("acme", CompanyMode.Live, [new Branch(ModuleId.Pu, Dic), new Branch(ModuleId.Skld, "3030123456")]);
        Layout = new FileContractLayout(new FileContractOptions
        {
            Root = Path.Join(_temp, "erp"),
            DataRoot = Path.Join(_temp, "data"),
            Companies = [Company],
        }, TimeZoneInfo.Utc);
        // A failing guard stops the test in its constructor, before any file is dropped into a
        // tree that could not be prepared.
        Assert.True(new TreeGuard(Layout, Fs).EnsureTree().Passed);
    }

    public FakeTimeProvider Time { get; } = new(new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero));

    public IRpFileSystem Fs { get; } = new PhysicalFileSystem();

    public Company Company { get; }

    public FileContractLayout Layout { get; }

    /// <summary>
    /// This is the PU branch's OUTBOUND folder for Dic, computed from the layout on each read
    /// rather than stored.
    /// </summary>
    public string Outbound => Layout.BranchDirectory(MasterFolder.Outbound, new ErpBranch(2025, ModuleId.Pu, Dic));

    /// <summary>
    /// The invoice carries only an ID and an IssueDate; the default date of 2024-12-30 is what
    /// makes claimed and inbound documents land in year 2024 while the clock reads 2025.
    /// </summary>
    public static string Invoice(string id = "INV-1", string issueDate = "2024-12-30") =>
        $"""<?xml version="1.0" encoding="UTF-8"?><Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cbc="{Cbc}"><cbc:ID>{id}</cbc:ID><cbc:IssueDate>{issueDate}</cbc:IssueDate></Invoice>""";

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON. The xmlSha256 field is appended only
    /// when sha is given, so the default manifest has no hash to check. createdAtUtc is one hour
    /// before the fixture clock.
    /// </summary>
    public static string Manifest(string xmlFileName, string dic = Dic, string version = "1.0", string? sha = null) =>
        $$"""{"schemaVersion":"{{version}}","companyId":"acme","dic":"{{dic}}","moduleId":"PU","erpDocumentId":"D-1","invoiceNumber":"INV-1","documentType":"invoice","xmlFileName":"{{xmlFileName}}","createdAtUtc":"2025-03-01T09:00:00Z"{{(sha is null ? "" : ",\"xmlSha256\":\"" + sha + "\"")}}}""";

    /// <summary>Drops a file into the PU branch's OUTBOUND folder.</summary>
    public void Drop(string name, string content) => Drop(name, Encoding.UTF8.GetBytes(content));

    public void Drop(string name, byte[] content)
    {
        // The folder is created on each drop so a test can drop files without calling the
        // provisioner first.
        Directory.CreateDirectory(Outbound);
        File.WriteAllBytes(Path.Join(Outbound, name), content);
    }

    /// <summary>Scans and claims what OUTBOUND holds, as the outbound round does.</summary>
    public async Task<OutboundPickupResult> PickUpAsync() =>
        await new OutboundPickup(new OutboundScanner(Layout, Fs, Time), new ClaimService(Layout, Fs, NoCrashPoints.Instance))
            .PickUpAsync(CancellationToken.None);

    /// <summary>Plans, records and executes an archive move, then removes its plan, as the outbound round does.</summary>
    public async Task<ArchivePlan> ArchiveAsync(OutboundArchiver archiver, ClaimedItem item, MasterFolder folder, string? key)
    {
        // The plan is written to disk before Execute runs, so a move interrupted halfway can be
        // resumed from that file. The plan is removed only after Execute returns, so a throwing
        // Execute leaves it in place, as the resume test relies on.
        var plan = archiver.Plan(item, folder, key);
        await ArchivePlanFile.WriteAsync(Fs, Layout, item, plan, CancellationToken.None);
        archiver.Execute(item, plan);
        ArchivePlanFile.Remove(Fs, Layout, item.ClaimId, item.ClaimDirectory);
        return plan;
    }

    public void Dispose()
    {
        try
        {
            // Any IOException from the recursive delete, for example a file still held open, is
            // swallowed so cleanup never fails a test that already passed.
            Directory.Delete(_temp, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>Stops the run at one named point.</summary>
public sealed class CrashAt(string point) : ICrashPoints
{
    public void Hit(string name)
    {
        // Only the one matching name throws; every other point passes through, so a run proceeds
        // normally up to that exact step.
        if (name == point)
            throw new InvalidOperationException("crash at " + name);
    }
}
