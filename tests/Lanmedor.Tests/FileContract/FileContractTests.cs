/*
 * Tests the file contract end to end on the fixture's temporary tree. Covered are folder
 * provisioning, outbound pickup, pre-send checks, archiving into SENT with crash resume, status
 * files, inbound writing with acknowledgement, the root ownership lease, change notification,
 * naming rules, envelope unwrapping and status event identity. Most tests drop files into
 * OUTBOUND, claim them through the pickup helper, then pass the claimed item to the checker,
 * archiver or writer under test and assert on the resulting folders and file names. A new fixture
 * is created per test instance and deleted in Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using Lanmedor.Contracts;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.FileContract;
using Rp.Xml;
using Axis = Lanmedor.Core.Domain.Axis;
using AxisState = Lanmedor.Core.Domain.AxisState;
using ModuleId = Lanmedor.Core.Domain.ModuleId;

namespace Lanmedor.Tests.FileContract;

public sealed class FileContractTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly FileContractFixture _f = new();

    public void Dispose() => _f.Dispose();

    [Fact]
    public void Tree_and_branch_folders_are_created()
    {
        // Ensure for 2025 builds the per-year folders and the yearless ones for each branch.
        var result = new BranchProvisioner(_f.Layout, _f.Fs).Ensure(2025);

        Assert.True(result.Complete);
        var root = _f.Layout.Root;
        // Each of these six folders must exist for the PU branch's DIC; SENT, ERROR, STATUS and
        // INBOUND sit under the year, while OUTBOUND and ACK do not.
        foreach (var folder in new[] { "OUTBOUND/PU", "SENT/2025/PU", "ERROR/2025/PU", "STATUS/2025/PU", "INBOUND/2025/PU", "ACK/PU" })
            Assert.True(Directory.Exists(Path.Join(root, folder, FileContractFixture.Dic)), folder);
        // The OUTBOUND/.rp-work folder is where claimed pairs are moved, and the scan must skip
        // it.
        Assert.True(Directory.Exists(Path.Join(root, "OUTBOUND", ".rp-work")));
        Assert.True(Directory.Exists(Path.Join(root, "OUTBOUND", "SKLD", "3030123456")));
        // The SKLD branch gets its OUTBOUND folder but no INBOUND year folder.
        Assert.False(Directory.Exists(Path.Join(root, "INBOUND", "2025", "SKLD")));
        // A second Ensure for the same year reports zero created folders, so provisioning can be
        // repeated safely.
        Assert.Equal(0, new BranchProvisioner(_f.Layout, _f.Fs).Ensure(2025).Created);
    }

    [Fact]
    public async Task Outbound_pair_is_claimed_checked_archived_into_sent_and_its_status_written()
    {
        _f.Drop("inv1.xml", FileContractFixture.Invoice());
        _f.Drop("inv1.manifest.json", FileContractFixture.Manifest("inv1.xml"));

        var round = await _f.PickUpAsync();

        var item = Assert.Single(round.Claimed);
        // The year comes from the invoice IssueDate of 2024-12-30, not from the clock, which reads
        // 2025.
        Assert.Equal(2024, item.Branch.Year);
        Assert.StartsWith(_f.Layout.WorkDirectory, item.ClaimDirectory);
        // Claiming moves both files out of OUTBOUND into the work directory, leaving OUTBOUND
        // empty.
        Assert.Empty(Directory.GetFiles(_f.Outbound));
        var outcome = await new PreSendChecker(_f.Layout, _f.Fs).CheckAsync(item, None);
        Assert.True(outcome.Passed, outcome.ReasonCode);
        Assert.Equal("INV-1", outcome.InvoiceNumber);

        var archiver = new OutboundArchiver(_f.Layout, _f.Fs, NoCrashPoints.Instance);
        // The idempotency key from the check becomes the archive key, used for a suffix only if a
        // name in SENT is already taken.
        var plan = await _f.ArchiveAsync(archiver, item, MasterFolder.Sent, outcome.IdempotencyKey);

        var sent = Path.Join(_f.Layout.Root, "SENT", "2024", "PU", FileContractFixture.Dic);
        // Names are ordered ordinally so the comparison does not depend on the order GetFiles
        // returns them in.
        Assert.Equal(["inv1.manifest.json", "inv1.xml"], Directory.GetFiles(sent).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // After the archive moves the pair out, its claim directory is gone too.
        Assert.False(Directory.Exists(item.ClaimDirectory));
        var document = new OutboundDocument(_f.Company, item.Branch, "D-1", "INV-1", outcome.IdempotencyKey!, null, null);
        // The sequence number 1 and the clock time go into the state record that the writer
        // serialises.
        var state = StatusEvents.OutboundState(document, Axis.Submit, AxisState.AcceptedByBelberia, 1, _f.Time.GetUtcNow(), null, false, null);
        var writer = new StatusFileWriter(_f.Layout, _f.Fs);
        var written = await writer.WriteAsync(MasterFolder.Status, item.Branch, plan.StatusBaseName, state, None);
        Assert.True(written.Written);
        // The status file is named from the plan's StatusBaseName and lands under STATUS for the
        // item's year 2024.
        Assert.Equal(Path.Join(_f.Layout.Root, "STATUS", "2024", "PU", FileContractFixture.Dic, "inv1__Transfer__000001.status.json"), written.Path);
        Assert.Contains("\"ACCEPTED_BY_GORDULITCH\"", File.ReadAllText(written.Path));
        // Writing the same state a second time reports Written false, so a repeated status is not
        // written twice.
        Assert.False((await writer.WriteAsync(MasterFolder.Status, item.Branch, plan.StatusBaseName, state, None)).Written);
    }

    [Fact]
    public async Task Inbound_document_is_unwrapped_written_into_inbound_and_its_ack_seen()
    {
        var envelope = $"""<StandardBusinessDocument xmlns="http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader" xmlns:cbc="{FileContractFixture.Cbc}"><StandardBusinessDocumentHeader/><Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"><cbc:ID>FV/7</cbc:ID><cbc:IssueDate>2024-11-02</cbc:IssueDate></Invoice></StandardBusinessDocument>""";
        var raw = Encoding.UTF8.GetBytes(envelope);
        // Unwrap returns the inner Invoice as the payload, and that payload is what the delivery
        // carries for naming and the manifest.
        Assert.Equal(EnvelopeOutcome.Valid, PeppolEnvelope.Unwrap(raw, out var invoice));
        // The sender id "1122334455" without its scheme prefix, together with the invoice id
        // "FV/7", is what the inbound file name is built from.
        var delivery = new InboundDelivery(_f.Company, ModuleId.Pu, FileContractFixture.Dic, Guid.NewGuid(), "t-1", "0245:1122334455",
            "0245:" + FileContractFixture.Dic, "1122334455", InvoiceFields.ReadInvoiceId(invoice)!, Convert.ToHexStringLower(SHA256.HashData(raw)),
            raw, _f.Time.GetUtcNow(), invoice);
        var writer = new InboundWriter(_f.Layout, _f.Fs, NoCrashPoints.Instance) { WriteManifest = true };
        // Reports every candidate name as free, so naming depends only on the files in the tree.
        Task<bool> NotInUse(string name, CancellationToken token) => Task.FromResult(false);

        var first = await writer.WriteAsync(delivery, NotInUse, None);
        // The same delivery is written twice to check that the second write finds the first and
        // does not duplicate it.
        var again = await writer.WriteAsync(delivery, NotInUse, None);

        var inbound = Path.Join(_f.Layout.Root, "INBOUND", "2024", "PU", FileContractFixture.Dic);
        // The name is the sender id, an underscore, and the invoice id with its slash turned into
        // an underscore: "FV/7" becomes "FV_7", giving "1122334455_FV_7.xml".
        Assert.Equal((InboundWriteOutcome.Written, "1122334455_FV_7.xml"), (first.Outcome, first.XmlFileName));
        Assert.Equal((InboundWriteOutcome.AlreadyPresent, first.XmlFileName), (again.Outcome, again.XmlFileName));
        // With WriteManifest set, a manifest with the same stem is written next to the XML.
        Assert.Equal(["1122334455_FV_7.manifest.json", "1122334455_FV_7.xml"], Directory.GetFiles(inbound).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        var stored = await File.ReadAllBytesAsync(Path.Join(inbound, first.XmlFileName));
        Assert.Equal("FV/7", InvoiceFields.ReadInvoiceId(stored));
        // The year 2024 was taken from the IssueDate 2024-11-02 inside the invoice.
        Assert.Equal(YearSource.IssueDate, first.Manifest.YearSource);
        writer.ClearIntent(delivery.DocumentId);

        var ack = new AckObserver(_f.Layout, _f.Fs);
        // While the file is still in INBOUND, the ERP has not taken it, so the state is Pending.
        Assert.Equal(AckState.Pending, ack.Observe(first.Branch, first.XmlFileName, AckKind.InboundInvoice));
        var acked = Path.Join(_f.Layout.Root, "ACK", "PU", FileContractFixture.Dic);
        Directory.CreateDirectory(acked);
        // Moving the file into the branch's ACK folder is how the ERP acknowledges it, and Observe
        // then reports Acknowledged.
        File.Move(Path.Join(inbound, first.XmlFileName), Path.Join(acked, first.XmlFileName));
        Assert.Equal(AckState.Acknowledged, ack.Observe(first.Branch, first.XmlFileName, AckKind.InboundInvoice));

        // A later document with the same name does not take the acknowledged one's name.
        var next = await writer.WriteAsync(delivery with { DocumentId = Guid.NewGuid() }, NotInUse, None);
        // The acknowledged file is no longer in INBOUND, yet its name must not be reused.
        Assert.NotEqual(first.XmlFileName, next.XmlFileName);
    }

    [Fact]
    public async Task Root_lease_is_written_heartbeats_and_refuses_a_foreign_owner()
    {
        // Two leases on the same root with different 32-character tokens and hosts compete for one
        // lease file.
        using var owner = new RootOwnerLease(_f.Layout, _f.Fs, _f.Time, new string('a', 32), "host-a");
        using var other = new RootOwnerLease(_f.Layout, _f.Fs, _f.Time, new string('b', 32), "host-b");
        var file = Path.Join(_f.Layout.Root, RootOwnerLease.FileName);

        Assert.Equal(RootOwnership.Owned, await owner.TickAsync(None));
        // Each tick by the owner rewrites the file with a heartbeat count, 1 after the first tick
        // and 2 after the next one, one heartbeat interval later.
        Assert.Contains("\"heartbeat\":1", File.ReadAllText(file));
        _f.Time.Advance(RootOwnerLease.HeartbeatInterval);
        Assert.Equal(RootOwnership.Owned, await owner.TickAsync(None));
        Assert.Contains("\"heartbeat\":2", File.ReadAllText(file));

        // The second lease finds a live owner with a different token and refuses, so it may not
        // claim work.
        Assert.Equal(RootOwnership.OwnedElsewhere, await other.TickAsync(None));
        Assert.False(other.MayClaim);
        Assert.Equal("root_owned_elsewhere", other.RefusalCode);
        var seen = other.Observe();
        // A foreign owner whose heartbeat is current is reported as active, and takeover is not
        // possible.
        Assert.Equal(("host-a", true, false), (seen!.Host, seen.Active, seen.TakeoverPossible));
        // Even with the owner's token in hand, taking over is refused while the owner is alive.
        Assert.Equal(RootOwnerLease.TakeoverCodes.OwnerAlive, await other.TakeOverForeignAsync(seen.Token, None));
    }

    [Fact]
    public async Task A_stale_lease_of_the_same_host_is_taken_over_and_settles_into_owned()
    {
        using var gone = new RootOwnerLease(_f.Layout, _f.Fs, _f.Time, new string('a', 32), "host-a");
        using var next = new RootOwnerLease(_f.Layout, _f.Fs, _f.Time, new string('c', 32), "host-a");
        // The first lease ticks once and then stops, leaving its last heartbeat to grow old.
        await gone.TickAsync(None);

        Assert.Equal(RootOwnership.OwnedElsewhere, await next.TickAsync(None));
        // Advancing by the stale threshold, the heartbeat interval times the number of missed
        // heartbeats, makes the silent lease stale.
        _f.Time.Advance(RootOwnerLease.HeartbeatInterval * RootOwnerLease.StaleAfterHeartbeats);
        // A stale lease from the same host can be taken, but the new owner first passes through
        // Acquiring and asks to tick again after AcquireSettle.
        Assert.Equal(RootOwnership.Acquiring, await next.TickAsync(None));
        Assert.Equal(RootOwnerLease.AcquireSettle, next.NextTickDelay);
        _f.Time.Advance(RootOwnerLease.AcquireSettle);
        Assert.Equal(RootOwnership.Owned, await next.TickAsync(None));
        // Once the new lease is owned, the old one sees a different token in the file and reports
        // OwnedElsewhere on its next tick.
        Assert.Equal(RootOwnership.OwnedElsewhere, await gone.TickAsync(None));
    }

    [Fact]
    public async Task A_file_landing_in_outbound_wakes_the_scan_and_rp_work_does_not()
    {
        using var source = new FileSystemChangeSource(_f.Layout);
        var woken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps repeated change events from throwing after the first one completes
        // the task.
        source.Changed += (_, _) => woken.TrySetResult();

        await File.WriteAllTextAsync(Path.Join(_f.Layout.WorkDirectory, "claim.xml"), "<a/>");
        // The 300 ms pause gives the watcher time to report the write into .rp-work if it were
        // going to, so the assertion after it has meaning.
        await Task.Delay(300);
        Assert.False(woken.Task.IsCompleted);
        _f.Drop("a.xml", "<a/>");
        // The ten-second limit makes a missing notification fail the test rather than hang it.
        await woken.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData("manifest", "empty", "xml_empty")]
    [InlineData("manifest", "cp1250", "encoding_not_utf8")]
    [InlineData("manifest", "latin1-bytes", "encoding_not_utf8")]
    [InlineData("manifest", "dtd", "xml_not_well_formed")]
    [InlineData("manifest-bad-sha", "good", "xml_sha256_mismatch")]
    [InlineData("manifest-other-dic", "good", "binding_mismatch")]
    [InlineData("manifest-v2", "good", "manifest_schema_unsupported")]
    [InlineData("manifest-broken", "good", "manifest_invalid")]
    [InlineData("manifest-other-xml", "good", "xml_missing")]
    [InlineData(null, "no-id", "invoice_number_invalid")]
    [InlineData(null, "good", null)]
    public async Task Pre_send_checks_refuse_with_the_first_failing_rule(string? manifest, string xml, string? expected)
    {
        // The "cp1250" case declares another encoding in the prolog, while "latin1-bytes" keeps
        // the UTF-8 declaration but stores "Ú" as a single non-UTF-8 byte. Both must fail as
        // encoding_not_utf8.
        var body = xml switch
        {
            "empty" => [],
            "cp1250" => Encoding.UTF8.GetBytes(FileContractFixture.Invoice().Replace("UTF-8", "windows-1250")),
            "latin1-bytes" => Encoding.Latin1.GetBytes(FileContractFixture.Invoice("FAKTÚRA")),
            "dtd" => Encoding.UTF8.GetBytes("<!DOCTYPE x [<!ENTITY e \"e\">]><x>&e;</x>"),
            "no-id" => Encoding.UTF8.GetBytes("<Invoice/>"),
            _ => Encoding.UTF8.GetBytes(FileContractFixture.Invoice()),
        };
        _f.Drop("doc.xml", body);
        // A null manifest case drops a lone XML, which is how the "no-id" and plain "good" cases
        // are checked without a manifest.
        if (manifest is not null)
            _f.Drop("doc.manifest.json", manifest switch
            {
                "manifest-bad-sha" => FileContractFixture.Manifest("doc.xml", sha: new string('0', 64)),
                "manifest-other-dic" => FileContractFixture.Manifest("doc.xml", dic: "9999999999"),
                "manifest-v2" => FileContractFixture.Manifest("doc.xml", version: "2.0"),
                "manifest-broken" => "{\"schemaVersion\":",
                "manifest-other-xml" => FileContractFixture.Manifest("other.xml"),
                _ => FileContractFixture.Manifest("doc.xml"),
            });

        // A lone XML waits for its stability window, a manifest whose XML is missing for the grace period.
        var pickup = new OutboundPickup(new OutboundScanner(_f.Layout, _f.Fs, _f.Time), new ClaimService(_f.Layout, _f.Fs, NoCrashPoints.Instance));
        var claimed = (await pickup.PickUpAsync(None)).Claimed;
        // If the first pass claimed nothing, moving the clock by the grace period lets the second
        // pass claim the waiting file. Assert.Single then requires exactly one claimed item.
        if (claimed.Count == 0)
        {
            _f.Time.Advance(_f.Layout.Options.GracePeriod);
            claimed = (await pickup.PickUpAsync(None)).Claimed;
        }

        var outcome = await new PreSendChecker(_f.Layout, _f.Fs).CheckAsync(Assert.Single(claimed), None);

        // A passing check has no reason code, so the null expectation and Passed are asserted
        // together.
        Assert.Equal(expected, outcome.ReasonCode);
        Assert.Equal(expected is null, outcome.Passed);
    }

    [Fact]
    public async Task An_archive_stopped_after_the_xml_resumes_from_its_plan()
    {
        _f.Drop("inv1.xml", FileContractFixture.Invoice());
        _f.Drop("inv1.manifest.json", FileContractFixture.Manifest("inv1.xml"));
        // A same-named pair already in SENT: the new pair takes a suffix from its key.
        var sent = Path.Join(_f.Layout.Root, "SENT", "2024", "PU", FileContractFixture.Dic);
        Directory.CreateDirectory(sent);
        // Only an XML named inv1.xml is placed in SENT, and that alone is enough to push the new
        // pair onto a suffixed name.
        File.WriteAllText(Path.Join(sent, "inv1.xml"), "older");
        var item = Assert.Single((await _f.PickUpAsync()).Claimed);
        var crashing = new OutboundArchiver(_f.Layout, _f.Fs, new CrashAt(OutboundArchiver.CrashAfterXmlArchived));
        // The key "abcdef0123456789" gives the suffix "_abcdef01", its first eight characters, as
        // the final listing shows.
        var plan = crashing.Plan(item, MasterFolder.Sent, "abcdef0123456789");
        await ArchivePlanFile.WriteAsync(_f.Fs, _f.Layout, item, plan, None);
        // The crash point fires after the XML has been moved, leaving the manifest behind and the
        // plan file on disk.
        Assert.Throws<InvalidOperationException>(() => crashing.Execute(item, plan));

        // Reading the plan back with the matching XML name and the SENT destination returns the
        // item and plan to resume.
        var resumed = await ArchivePlanFile.ReadAsync(_f.Fs, _f.Layout, item.ClaimId, item.Branch, item.ClaimDirectory, "inv1.xml", MasterFolder.Sent, None);
        // The same plan read for ERROR is refused, so a resumed archive cannot switch its
        // destination.
        await Assert.ThrowsAsync<ArchivePlanRefusedException>(() =>
            ArchivePlanFile.ReadAsync(_f.Fs, _f.Layout, item.ClaimId, item.Branch, item.ClaimDirectory, null, MasterFolder.Error, None));
        var (again, same) = resumed!.Value;
        // Executing the saved plan a second time must finish the manifest move even though the XML
        // is already in SENT.
        new OutboundArchiver(_f.Layout, _f.Fs, NoCrashPoints.Instance).Execute(again, same);
        ArchivePlanFile.Remove(_f.Fs, _f.Layout, item.ClaimId, item.ClaimDirectory);

        // The plan read from disk equals the one written, which proves the resume used the
        // original names.
        Assert.Equal(plan, same);
        Assert.Equal(["inv1.xml", "inv1_abcdef01.manifest.json", "inv1_abcdef01.xml"], Directory.GetFiles(sent).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.False(Directory.Exists(item.ClaimDirectory));
        // After Remove, no plan file is left in the plan directory.
        Assert.Empty(Directory.GetFiles(ArchivePlanFile.DirectoryOf(_f.Layout)));
    }

    [Fact]
    public async Task Recovery_goes_on_past_a_claim_whose_manifest_cannot_be_read()
    {
        foreach (var name in new[] { "inv1", "inv2" })
        {
            _f.Drop(name + ".xml", FileContractFixture.Invoice());
            _f.Drop(name + ".manifest.json", FileContractFixture.Manifest(name + ".xml"));
        }

        var claimed = (await _f.PickUpAsync()).Claimed;
        Assert.Equal(2, claimed.Count);
        // FileShare.None holds the first claim's manifest open exclusively for the rest of the
        // test, so recovery cannot read it.
        using var locked = File.Open(claimed[0].ManifestPath!, FileMode.Open, FileAccess.Read, FileShare.None);

        var recovery = await new ClaimService(_f.Layout, _f.Fs, NoCrashPoints.Instance).RecoverAsync(None);

        // Both claims are still returned, with a single problem recorded for the unreadable one,
        // so one bad claim does not stop the rest.
        Assert.Equal(2, recovery.Items.Count);
        Assert.Single(recovery.Problems);
    }

    [Theory]
    [InlineData("inv.xml.tmp", "inv.xml")]
    [InlineData("inv.manifest.json.1a2b.tmp", "inv.manifest.json")]
    [InlineData("INV.XML.~x.TMP", "INV.XML")]
    [InlineData("scratch.tmp", "scratch")]
    public void Staging_files_name_the_file_they_become(string staging, string target) =>
        Assert.Equal([target], PairNaming.TmpTargets(["inv.xml", staging]));

    [Fact]
    public void Names_give_way_by_key_and_long_stems_are_cut_to_fit()
    {
        // The first candidate is no suffix; next comes an underscore and the key's first eight
        // characters, then that suffix with a counter starting at 2.
        Assert.Equal(["", "_abcdef01", "_abcdef01_2"], AtomicFile.CandidateSuffixes("abcdef0123").Take(3));
        // Candidates stop at 100, so a name that clashes with all of them is never tried forever.
        Assert.Equal(100, AtomicFile.CandidateSuffixes("k").Count());
        var directory = "/r/" + new string('d', 100);
        // A directory of 103 characters and a stem of 300 are more than the path limit allows.
        var fitted = AtomicFile.FitStem(directory, new string('s', 300), ".manifest.json", "0123456789");
        Assert.EndsWith("~01234567", fitted);
        // The fitted stem is 137 characters: 259 − 103 − 1 − 18, where 18 is the length of
        // ".manifest.json.tmp". That is 128 kept characters plus "~" and the key's first eight, so
        // even the longest staging path stays within 259.
        Assert.Equal(259, directory.Length + 1 + fitted.Length + ".manifest.json.tmp".Length);
        // A stem that already fits comes back unchanged, with no key suffix.
        Assert.Equal("short", AtomicFile.FitStem(directory, "short", ".xml", "k"));

        var unread = new ManifestReadResult(ManifestReadOutcome.Invalid, null, "json", null);
        // When the manifest cannot be read, the expected XML name still comes from the manifest's
        // file name, keeping the inner dot of "a.b".
        Assert.Equal("a.b.xml", PairNaming.ExpectedXmlName("a.b.manifest.json", unread));
        // ".xml" with no stem is not taken as an XML file.
        Assert.True(PairNaming.IsXml("A.XML") && !PairNaming.IsManifest("a.MANIFEST.JSON") && !PairNaming.IsXml(".xml"));
    }

    [Theory]
    [InlineData("<Invoice/>", EnvelopeOutcome.Valid)]
    [InlineData("<StandardBusinessDocument xmlns=\"http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader\"><StandardBusinessDocumentHeader/><a/><b/></StandardBusinessDocument>", EnvelopeOutcome.CarrierMalformed)]
    [InlineData("<StandardBusinessDocument xmlns=\"http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader\"><StandardBusinessDocumentHeader/></StandardBusinessDocument>", EnvelopeOutcome.CarrierMalformed)]
    [InlineData("<Invoice>", EnvelopeOutcome.CarrierMalformed)]
    [InlineData("<!DOCTYPE Invoice SYSTEM \"file:///etc/passwd\"><Invoice/>", EnvelopeOutcome.CarrierMalformed)]
    public void Envelopes_unwrap_only_to_one_payload(string xml, EnvelopeOutcome expected)
    {
        var bytes = Encoding.UTF8.GetBytes(xml);
        Assert.Equal(expected, PeppolEnvelope.Unwrap(bytes, out var document));
        // A refused envelope yields an empty payload, while a bare Invoice is its own payload.
        Assert.Equal(expected == EnvelopeOutcome.Valid ? bytes : [], document.ToArray());
        Assert.Null(InvoiceFields.ReadIssueDate(bytes));
        // An all-zero buffer one byte over 20 MiB (20,971,521 bytes) is reported as TooLarge
        // rather than CarrierMalformed, so size is judged before content.
        Assert.Equal(EnvelopeOutcome.TooLarge, PeppolEnvelope.Unwrap(new byte[20 * 1024 * 1024 + 1], out _));
    }

    [Fact]
    public void Status_events_have_one_id_for_the_same_inputs()
    {
        var branch = new ErpBranch(2025, ModuleId.Pu, FileContractFixture.Dic);
        var at = _f.Time.GetUtcNow();
        OutboundDocument Doc(string key) => new(_f.Company, branch, "D-1", "INV-1", key, null, null);

        // Identical inputs give equal records, including the event id, so a status can be rebuilt
        // without creating a new event.
        Assert.Equal(StatusEvents.OutboundState(Doc("k1"), Axis.Delivery, AxisState.Delivered, 2, at, null, true, null),
            StatusEvents.OutboundState(Doc("k1"), Axis.Delivery, AxisState.Delivered, 2, at, null, true, null));
        // Changing only the sequence number, from 2 to 3, changes the event id.
        Assert.NotEqual(StatusEvents.OutboundState(Doc("k1"), Axis.Delivery, AxisState.Delivered, 2, at, null, true, null).StatusEventId,
            StatusEvents.OutboundState(Doc("k1"), Axis.Delivery, AxisState.Delivered, 3, at, null, true, null).StatusEventId);
        // The document's idempotency key also feeds the id, so the same warning on two documents
        // gets two ids.
        Assert.NotEqual(StatusEvents.DocumentWarning(Doc("k1"), "deadline_at_risk_c2", 1, at).StatusEventId,
            StatusEvents.DocumentWarning(Doc("k2"), "deadline_at_risk_c2", 1, at).StatusEventId);
        var stored = StatusEvents.InboundStored(_f.Company, branch, Guid.Empty, "INV-1", 1, at, null);
        Assert.Equal((StatusAxis.Inbound, Lanmedor.Contracts.AxisState.StoredForErp, StatusDirection.Inbound), (stored.Axis, stored.State, stored.Direction));
        // A serialised installation warning must pass the StatusEventV1 contract schema.
        Assert.True(ContractValidator.Validate(ContractSchema.StatusEventV1, ContractJson.Serialize(
            StatusEvents.InstallationWarning(_f.Company, branch, "disk_space_low", 1, at))).IsValid);
    }
}
