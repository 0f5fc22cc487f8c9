/*
 * Two end-to-end runs of the outbound engine against RpServerHost. In the first, a dropped invoice
 * is submitted once, archived in SENT, and followed through its status changes until tracking
 * ends. In the second, a manifest whose hash does not match its XML sends both files to ERROR
 * without any submit. Both runs start the engine, then settle over two rounds a stability window
 * apart.
 */
using Lanmedor.FileContract;
using Lanmedor.Queue.Model;
using Lanmedor.Tests.FileContract;
using Lanmedor.Tests.RpServer;

namespace Lanmedor.Tests.Outbound;

/// <summary>The outbound engine's rounds against the stand-in RP server.</summary>
public sealed class OutboundEngineTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_dropped_document_is_submitted_once_archived_in_SENT_and_its_status_changes_reach_STATUS()
    {
        await using var server = await RpServerHost.StartAsync();
        await using var fx = await OutboundEngineFixture.StartAsync(server);
        fx.Drop("INV-1.xml", FileContractFixture.Invoice());

        await fx.Engine.StartAsync(None);
        await fx.SettleAsync();

        // After settling, the XML sits in SENT and STATUS holds the first Tdd and Transfer status
        // files.
        Assert.Equal(["2024/PU/2020123456/INV-1.xml"], fx.Files(MasterFolder.Sent));
        Assert.Equal(["2024/PU/2020123456/INV-1__Tdd__000001.status.json", "2024/PU/2020123456/INV-1__Transfer__000001.status.json"],
            fx.Files(MasterFolder.Status));
        string id = (await fx.RowAsync()).DocumentId!;
        // Each advance call moves the document one phase forward on the server. The loop ends when
        // the server refuses, meaning no phase is left.
        while ((await server.Control(fx.Caller, HttpMethod.Post, $"outbound/{id}/advance")).IsSuccessStatusCode)
        {
        }

        // A pushed change asks for the feed at once; the envelope poll follows after its interval.
        fx.Engine.RequestChangesSync(fx.Caller.CompanyId);
        await fx.Engine.RunRoundAsync(None);
        Assert.Contains("2024/PU/2020123456/INV-1__Delivery__000001.status.json", fx.Files(MasterFolder.Status));
        // The 16-minute step passes the poll interval, so this round fetches the remaining
        // changes.
        fx.Time.Advance(TimeSpan.FromMinutes(16));
        await fx.Engine.RunRoundAsync(None);

        var page = await server.Client.GetOutboundChangesAsync(fx.Caller, null, None);
        Assert.Equal([id], page.Value!.Items!.Select(i => i.DocumentId).Distinct());
        // Four files means Tdd 1, Transfer 1, Delivery 1 and Tdd 2, with no duplicates from the
        // two rounds.
        Assert.Equal(4, fx.Files(MasterFolder.Status).Length);
        Assert.Contains("\"CONFIRMED\"", File.ReadAllText(Path.Join(fx.Layout.MasterDirectory(MasterFolder.Status),
            "2024/PU/2020123456/INV-1__Tdd__000002.status.json")));
        Assert.Equal(OutboundTrackingEnd.Terminal, (await fx.RowAsync()).TrackingEnd);
    }

    [Fact]
    public async Task A_document_that_fails_the_checks_ends_in_ERROR_with_its_status_file_and_is_never_sent()
    {
        await using var server = await RpServerHost.StartAsync();
        await using var fx = await OutboundEngineFixture.StartAsync(server);
        fx.Drop("INV-2.xml", FileContractFixture.Invoice("INV-2"));
        // The manifest's declared hash differs from the XML, so the checks fail before any submit.
        fx.Drop("INV-2.manifest.json", FileContractFixture.Manifest("INV-2.xml", sha: new string('0', 64)));

        await fx.Engine.StartAsync(None);
        await fx.SettleAsync();

        Assert.Equal(["2024/PU/2020123456/INV-2.manifest.json", "2024/PU/2020123456/INV-2.xml",
            "2024/PU/2020123456/INV-2__Transfer__000001.status.json"], fx.Files(MasterFolder.Error));
        Assert.Contains("\"xml_sha256_mismatch\"", File.ReadAllText(Path.Join(fx.Layout.MasterDirectory(MasterFolder.Error),
            "2024/PU/2020123456/INV-2__Transfer__000001.status.json")));
        Assert.Equal([], fx.Files(MasterFolder.Sent));
        // The server's feed is empty, showing that nothing reached it.
        Assert.Empty((await server.Client.GetOutboundChangesAsync(fx.Caller, null, None)).Value!.Items!);
    }
}
