using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Lanmedor.Api;
using Lanmedor.Api.Limits;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Core.Errors;
using Lanmedor.Contracts.Update;
using Microsoft.AspNetCore.Builder;
using RpServer;

namespace Lanmedor.Tests.RpServer;

/// <summary>
/// The API client against the stand-in RP server on the loopback address, over HTTPS trusted through
/// the current user's root store (the client builds its own handler, as the engine does).
/// </summary>
public sealed class RpServerRoundTripTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Outbound_submit_is_idempotent_and_its_phases_reach_the_feed_the_stream_and_the_envelope()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        (await server.Control(caller, HttpMethod.Put, "key", JsonContent.Create(new { mode = "sandbox" }))).EnsureSuccessStatusCode();
        var synced = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = new CancellationTokenSource();
        var stream = server.Client.RunEventStreamAsync(caller, "changes",
            (lane, _) => { synced.TrySetResult(lane); return ValueTask.CompletedTask; },
            state => { if (state == SseConnectionState.Connected) connected.TrySetResult(); }, stop.Token);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var health = await server.Client.GetHealthAsync(None);
        var capabilities = await server.Client.GetCapabilitiesAsync(caller, None);
        byte[] xml = "<Invoice><UUID>0b8f3c2e-1d4a-4f7e-9a6b-2c5d8e1f3a7b</UUID></Invoice>"u8.ToArray();
        var first = await server.Client.SubmitInvoiceAsync(caller, new MemoryStream(xml), "idem-1", None);
        var repeat = await server.Client.SubmitInvoiceAsync(caller, new MemoryStream(xml), "idem-1", None);
        var duplicate = await server.Client.SubmitInvoiceAsync(caller, new MemoryStream(xml), "idem-2", None);

        Assert.Equal(("ok", "sandbox"), (health.Value!.Status, capabilities.Value!.Mode));
        Assert.NotNull(server.Client.LastServerDate);
        string id = first.Value!.DocumentId!;
        Assert.Equal((id, IdempotencyEcho.Match, "sandbox"), (repeat.Value!.DocumentId, RpApiClient.CheckEcho(repeat.Value, "idem-1"), repeat.Value.Mode));
        Assert.Equal((ErrorClass.Accepted, "duplicate_document", id), (duplicate.Classification.Class, duplicate.Error!.Code, duplicate.Error.ExistingDocumentId));
        Assert.Equal("changes", await synced.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        (await server.Control(caller, HttpMethod.Post, $"outbound/{id}/advance")).EnsureSuccessStatusCode();
        var envelope = await server.Client.GetEnvelopeAsync(caller, id, None);
        var page = await server.Client.GetOutboundChangesAsync(caller, null, None);
        var after = await server.Client.GetOutboundChangesAsync(caller, page.Value!.Cursor, None);
        var expired = await server.Client.GetOutboundChangesAsync(caller, "99", None);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => stream);

        var snapshot = envelope.Value!.ToSnapshot();
        Assert.Equal((PhaseStatus.Success, PhaseStatus.Pending, TddStatus.Pending),
            (snapshot.Validation!.Status, snapshot.Identifiers!.Status, snapshot.Tdd));
        Assert.Equal("0b8f3c2e-1d4a-4f7e-9a6b-2c5d8e1f3a7b", envelope.Value.Invoice!.InvoiceUuid);
        Assert.Equal(new[] { "pending", "success" }, page.Value.Items!.Select(i => i.Document!.Validation!.Status));
        Assert.Equal((0, false), (after.Value!.Items!.Count, after.Value.HasMore));
        Assert.Equal(ErrorClass.CursorInvalid, expired.Classification.Class);
    }

    [Fact]
    public async Task Inbound_document_is_leased_downloaded_checked_and_acked_once_and_a_hold_is_released()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        byte[] xml = "<Invoice>inbound</Invoice>"u8.ToArray();
        (await server.Control(caller, HttpMethod.Post, "inbound?sender=0245:1111&receiver=0245:2222", new ByteArrayContent(xml)))
            .EnsureSuccessStatusCode();

        var lease = await server.Client.LeaseNextAsync(caller, None);
        var body = new MemoryStream();
        var download = await server.Client.DownloadInboundXmlAsync(caller, lease.Value!.Answer!.DocumentId!, body, 1024, None);
        string id = lease.Value.Answer.DocumentId!;
        var wrongToken = await server.Client.AckAsync(caller, id, "not-the-token", None);
        var ack = await server.Client.AckAsync(caller, id, lease.Value.Answer.AckToken!, None);
        var again = await server.Client.AckAsync(caller, id, lease.Value.Answer.AckToken!, None);
        var empty = await server.Client.LeaseNextAsync(caller, None);

        Assert.Equal((QueueNextKind.Leased, "0245:1111", "0245:2222"),
            (lease.Value.Kind, lease.Value.Answer.SenderParticipantId, lease.Value.Answer.ReceiverParticipantId));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(xml)), lease.Value.Answer.ContentSha256);
        Assert.Equal((lease.Value.Answer.ContentSha256, (long)xml.Length), (download.Value!.Sha256Hex, download.Value.Bytes));
        Assert.Equal(xml, body.ToArray());
        Assert.Equal((ErrorClass.LeaseLost, ErrorClass.Accepted, ErrorClass.LeaseLost),
            (wrongToken.Classification.Class, ack.Classification.Class, again.Classification.Class));
        Assert.Equal(QueueNextKind.None, empty.Value!.Kind);

        (await server.Control(caller, HttpMethod.Post, "inbound?sender=0245:1111&receiver=0245:9999", new ByteArrayContent(xml)))
            .EnsureSuccessStatusCode();
        var held = (await server.Client.LeaseNextAsync(caller, None)).Value!.Answer!;
        var hold = await server.Client.HoldAsync(caller, held.DocumentId!, held.AckToken!, InboundHoldReason.UnknownReceiver, None);
        var whileHeld = await server.Client.LeaseNextAsync(caller, None);
        var release = await server.Client.ReleaseHoldAsync(caller, held.DocumentId!, None);
        var releasedAgain = await server.Client.ReleaseHoldAsync(caller, held.DocumentId!, None);
        var relet = await server.Client.LeaseNextAsync(caller, None);

        Assert.Equal(("held", QueueNextKind.None, "released", "not_held"),
            (hold.Value!.Outcome, whileHeld.Value!.Kind, release.Value!.Outcome, releasedAgain.Error!.Code));
        Assert.Equal(held.DocumentId, relet.Value!.Answer!.DocumentId);
    }

    [Fact]
    public async Task Update_manifest_passes_the_validator_and_the_package_matches_it()
    {
        await using var server = await RpServerHost.StartAsync();
        var caller = server.Caller();
        byte[] package = RandomNumberGenerator.GetBytes(4096);
        Directory.CreateDirectory(Path.Combine(server.Updates, "pilot"));
        File.WriteAllBytes(Path.Combine(server.Updates, "pilot", "1.0.0.msi"), [1]);
        File.WriteAllBytes(Path.Combine(server.Updates, "pilot", "1.2.0.msi"), package);

        var answer = (await server.Client.GetUpdateManifestAsync(caller, "pilot", None)).Value!;
        var none = await server.Client.GetUpdateManifestAsync(caller, "stable", None);
        var body = new MemoryStream();
        var download = await server.Client.DownloadUpdatePackageAsync(caller, "1.2.0", "pilot", body, answer.PackageSize, None);
        var withdrawn = await server.Client.DownloadUpdatePackageAsync(caller, "1.0.0", "pilot", new MemoryStream(), 1, None);

        var validation = UpdateManifestValidator.Validate(answer.Channel, answer.Version, answer.PublishedAt, answer.PackageSize,
            answer.PackageSha256, answer.MinSupportedVersion, answer.Manifest, answer.Signature, answer.SignatureFormat);
        var signed = SignedUpdateManifestV1.TryParse(Convert.FromBase64String(answer.Manifest!));
        Assert.Equal(ManifestFieldValidationOutcome.Accepted, validation.Outcome);
        Assert.Equal(("pilot", "1.2.0", answer.PackageSha256, (long?)package.Length),
            (signed!.Channel, signed.Version.ToString(), signed.PackageSha256, signed.PackageSize));
        Assert.Equal((answer.PackageSha256, (long)package.Length), (download.Value!.Sha256Hex, download.Value.Bytes));
        Assert.Equal(("no_release", "release_withdrawn"), (none.Error!.Code, withdrawn.Error!.Code));
    }
}
