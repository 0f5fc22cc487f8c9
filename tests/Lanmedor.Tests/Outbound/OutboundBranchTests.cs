/*
 * Tests drive the outbound engine through its failure, pause, breaker and tracking paths using
 * OutboundEngineFixture. Most tests send INV-1 first, then run engine rounds and check the queue
 * row, the master folders, the lane pauses and the raised alerts. Server answers come from one of
 * two sources. SubmitServer is a handler that refuses every submit the same way. RpServerHost has
 * a control endpoint that sets a document's phases. The fixture's fake clock moves only through
 * explicit Advance calls, so backoff and poll intervals pass only when a test says so. The scan
 * scheduler test builds its own fake clock and a change source it fires by hand.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Lanmedor.Core.Lanes;
using Lanmedor.Engine.Outbound;
using Lanmedor.FileContract;
using Lanmedor.Queue.Model;
using Lanmedor.Queue.Repositories;
using Lanmedor.Tests.RpServer;

namespace Lanmedor.Tests.Outbound;

/// <summary>The retry, pause, breaker and tracking branches the outbound jobs rest on.</summary>
public sealed class OutboundBranchTests
{
    /// <summary>
    /// Shorthand so engine calls read RunRoundAsync(None). No test here cancels a round.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Folder of the PU branch inside each master folder, in the relative, slash-separated form
    /// that Files returns. Every expected path in this class is built from it.
    /// </summary>
    private const string Branch = "2024/PU/2020123456/";

    /// <summary>
    /// Each row gives the submit's HTTP status, the optional code in the refusal body, the row
    /// status it must leave, which master folder gets the Transfer status file, and the pause it
    /// must raise. For example, 401 with no code leaves RetryPending, writes no status file in
    /// ERROR or STATUS, and pauses the company for OutboundConfiguration.
    /// </summary>
    [Theory]
    [InlineData(422, "sync_validation_failed", OutboundItemStatus.Error, "ERROR", null)]
    [InlineData(503, "gateway_busy", OutboundItemStatus.RetryPending, "STATUS", null)]
    [InlineData(401, null, OutboundItemStatus.RetryPending, null, PauseReason.OutboundConfiguration)]
    [InlineData(403, "seller_identity_mismatch", OutboundItemStatus.RetryPending, null, PauseReason.IdentityBreaker)]
    public async Task A_refused_submission_ends_in_ERROR_a_transient_one_waits_and_a_configuration_one_pauses_the_company(
        int status, string? code, OutboundItemStatus expected, string? statusFolder, PauseReason? pause)
    {
        // With a handler and no server, the fixture's client sends every request to this handler,
        // whatever its base address.
        var server = new SubmitServer(status, code);
        await using var fx = await OutboundEngineFixture.StartAsync(null, server);

        // SendAsync drops INV-1, starts the engine and runs the two settling rounds, so the single
        // submit happens inside this call.
        await fx.SendAsync();

        var row = await fx.RowAsync();
        // Exactly one submit is expected, even for the transient row. Settling does not retry
        // inside its two rounds.
        Assert.Equal((expected, 1), (row.Status, server.Submits));
        // An ERROR outcome moves both the XML and its Transfer status file into ERROR. Every other
        // row must leave ERROR empty.
        Assert.Equal(statusFolder == "ERROR" ? [Branch + "INV-1.xml", Branch + "INV-1__Transfer__000001.status.json"] : [],
            fx.Files(MasterFolder.Error));
        Assert.Equal(statusFolder == "STATUS", fx.Files(MasterFolder.Status).Contains(Branch + "INV-1__Transfer__000001.status.json"));
        // When a pause is expected, the test company's lane must hold exactly that reason.
        Assert.Equal(pause is { } reason, pause is { } r && fx.Lanes.Get("acme").Pauses.ContainsKey(r));
    }

    [Fact]
    public async Task Transient_answers_are_retried_on_their_backoff_until_the_cap_moves_the_document_to_ERROR()
    {
        var server = new SubmitServer(503, "gateway_busy");
        // A cap of 10 keeps the loop below short.
        await using var fx = await OutboundEngineFixture.StartAsync(null, server, new OutboundEngineOptions { RetryCap = 10 });
        await fx.SendAsync();

        // An immediate extra round must not resubmit, because the backoff has not yet elapsed.
        await fx.Engine.RunRoundAsync(None);
        Assert.Equal(1, server.Submits);
        // The loop is bounded at 12 rounds, so a cap that never trips fails the assertions instead
        // of looping forever. The 31-minute step before each round lets the next retry fall due.
        for (int round = 0; round < 12 && (await fx.RowAsync()).Status != OutboundItemStatus.Error; round++)
        {
            fx.Time.Advance(TimeSpan.FromMinutes(31));
            await fx.Engine.RunRoundAsync(None);
        }

        var row = await fx.RowAsync();
        // The cap counts the first submit. 1 initial + 9 retries = 10 submits, after which the row
        // turns Error with code retry_cap_reached.
        Assert.Equal((10, OutboundItemStatus.Error, "retry_cap_reached"), (server.Submits, row.Status, row.LastErrorCode));
        Assert.Contains(Branch + "INV-1.xml", fx.Files(MasterFolder.Error));
        Assert.Contains(fx.Alerts.Raised, a => a.Code == "retry_cap_reached");
    }

    [Fact]
    public async Task An_identity_rejection_in_the_status_feed_trips_the_breaker_until_the_operator_resets_it()
    {
        await using var server = await RpServerHost.StartAsync();
        await using var fx = await OutboundEngineFixture.StartAsync(server);
        string id = (await fx.SendAsync())!;

        // The server marks the identifiers phase failed with detail seller_identity_mismatch. The
        // engine only learns of this through the changes feed.
        await server.Control(fx.Caller, HttpMethod.Post, $"outbound/{id}/phase",
            JsonContent.Create(new { phase = "identifiers", status = "failed", detail = "seller_identity_mismatch" }));
        // Requesting a changes sync makes the next round read the feed at once instead of waiting
        // for its poll.
        fx.Engine.RequestChangesSync("acme");
        await fx.Engine.RunRoundAsync(None);

        // The rejection is reported as the first Validation status file. It also pauses the
        // company and raises an alert named after the detail.
        Assert.Contains(Branch + "INV-1__Validation__000001.status.json", fx.Files(MasterFolder.Status));
        Assert.True(fx.Lanes.Get("acme").Pauses.ContainsKey(PauseReason.IdentityBreaker));
        Assert.Contains(fx.Alerts.Raised, a => a.Code == "seller_identity_mismatch");
        // Resetting the breaker must clear every pause, not just the identity one.
        await fx.Engine.ResetBreakerAsync("acme", None);
        Assert.Empty(fx.Lanes.Get("acme").Pauses);
    }

    /// <summary>
    /// Tracking ends only when both the delivery and the tax-filing phases reach a final value. For
    /// example, success with correction_required is not final, so TrackingEnd stays null.
    /// </summary>
    [Theory]
    [InlineData("failed", "failed", true)]
    [InlineData("success", "rejected", true)]
    [InlineData("success", "correction_required", false)]
    public async Task Tracking_ends_once_delivery_and_tax_filing_are_both_final(string delivery, string tdd, bool ended)
    {
        await using var server = await RpServerHost.StartAsync();
        await using var fx = await OutboundEngineFixture.StartAsync(server);
        string id = (await fx.SendAsync())!;

        // Validation is set to success before the two phases under test.
        foreach ((string phase, string value) in new[] { ("validation", "success"), ("peppolDelivery", delivery), ("tdd", tdd) })
            await server.Control(fx.Caller, HttpMethod.Post, $"outbound/{id}/phase", JsonContent.Create(new { phase, status = value }));
        // The 16-minute step lets the following round run the status poll without a pushed change.
        fx.Time.Advance(TimeSpan.FromMinutes(16));
        await fx.Engine.RunRoundAsync(None);

        Assert.Equal(ended ? OutboundTrackingEnd.Terminal : null, (await fx.RowAsync()).TrackingEnd);
    }

    [Fact]
    public async Task An_expired_changes_cursor_restarts_the_feed_from_its_beginning()
    {
        await using var server = await RpServerHost.StartAsync();
        await using var fx = await OutboundEngineFixture.StartAsync(server);
        await fx.SendAsync();
        await using (var unitOfWork = await fx.Queue.BeginAsync(None))
        {
            // A cursor of "99" is written directly into the queue, a position the server's feed
            // does not contain.
            await CompanyCursorRepository.SetAsync(unitOfWork, "acme", OutboundEngine.ChangesLane, "99", fx.Time.GetUtcNow(), None);
            await unitOfWork.CommitAsync(None);
        }

        fx.Engine.RequestChangesSync("acme");
        await fx.Engine.RunRoundAsync(None);

        await using var reader = await fx.Queue.OpenReaderAsync(None);
        // After the sync the cursor ends at "1". The engine dropped the bad cursor and read the
        // feed again from its start rather than from "99".
        Assert.Equal("1", await CompanyCursorRepository.GetAsync(reader, "acme", OutboundEngine.ChangesLane, None));
    }

    [Fact]
    public async Task The_scan_scheduler_wakes_on_a_change_keeps_one_reported_mid_round_and_otherwise_waits_the_interval()
    {
        var time = new Microsoft.Extensions.Time.Testing.FakeTimeProvider();
        var changes = new ManualChanges();
        // 30-second idle interval on a fake clock, so only Advance can time the wait out.
        using var scheduler = new ScanScheduler(changes, TimeSpan.FromSeconds(30), time);

        var woken = scheduler.WaitForNextScanAsync(None);
        // No change has been raised and no time has passed, so the first wait must still be
        // pending.
        Assert.False(woken.IsCompleted);
        changes.Raise();
        // The five-second WaitAsync is real time. It only turns a missed wake-up into a failure
        // instead of a hang.
        await woken.WaitAsync(TimeSpan.FromSeconds(5));

        // This change is raised while no wait is pending. The scheduler must keep it, so the next
        // wait completes at once.
        changes.Raise();
        await scheduler.WaitForNextScanAsync(None).WaitAsync(TimeSpan.FromSeconds(5));
        var idle = scheduler.WaitForNextScanAsync(None);
        // With no change pending, 29 of the 30 seconds are not enough to end the wait. One more
        // second completes it.
        time.Advance(TimeSpan.FromSeconds(29));
        Assert.False(idle.IsCompleted);
        time.Advance(TimeSpan.FromSeconds(1));
        await idle.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Change source whose Changed event fires only when Raise is called. Dispose has nothing to
    /// release.
    /// </summary>
    private sealed class ManualChanges : IFileChangeSource
    {
        public event EventHandler? Changed;

        public void Raise() => Changed?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
        }
    }

    /// <summary>Answers every submit with one refusal and the changes feed with an empty page.</summary>
    private sealed class SubmitServer(int status, string? code) : HttpMessageHandler
    {
        /// <summary>
        /// Counts only requests recognised as submits.
        /// </summary>
        public int Submits { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A submit is a POST whose path ends in /outbound/invoices. Every other request is
            // treated as a changes-feed read.
            bool submit = request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath.EndsWith("/outbound/invoices", StringComparison.Ordinal);
            Submits += submit ? 1 : 0;
            // A null code sends an empty JSON object, so the 401 row refuses without any code.
            // Feed reads get an empty page with hasMore false, so polling never finds work.
            string body = submit ? (code is null ? "{}" : $$"""{"code":"{{code}}"}""") : """{"items":[],"hasMore":false}""";
            // Only submits carry the configured status. Every other request answers 200.
            return Task.FromResult(new HttpResponseMessage(submit ? (HttpStatusCode)status : HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            });
        }
    }
}
