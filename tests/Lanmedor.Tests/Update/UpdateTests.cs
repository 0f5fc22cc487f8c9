/*
 * These tests cover the update cycle. The coordinator fetches a manifest and package through
 * RpApiClient, answered by an in-memory handler that mimics the server. It verifies the detached
 * CMS signature against a pinned P-256 key and stages the MSI in a per-test temp directory. It
 * then installs only inside the window and outside any postponement, through a fake installer that
 * records launches. A FakeTimeProvider starts at 12:00 UTC and moves only when a test advances it,
 * which lets the tests cross the window and postponement boundaries. Fault switches on the handler
 * and installer drive each refusal path, and the trust tests call the verifier and options
 * directly.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Lanmedor.Api;
using Lanmedor.Api.Limits;
using Lanmedor.Contracts.Update;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Lanmedor.Update;
using Lanmedor.Update.Abstractions;
using Lanmedor.Update.Install;
using Lanmedor.Update.Trust;
using Lanmedor.Update.Window;
using Microsoft.Extensions.Time.Testing;

namespace Lanmedor.Tests.Update;

public sealed class UpdateTests : IDisposable
{
    private static readonly ApiCaller Caller = new("c1", new SecretString("key-1"), CompanyMode.Live);
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// One P-256 key and its self-signed certificate are shared by all tests. Its pin is the
    /// default ManifestKeyPin, so the handler's signatures verify unless a test changes the key.
    /// </summary>
    private static readonly ECDsa ReleaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly X509Certificate2 ReleaseCertificate = SelfSigned(ReleaseKey);
    private static readonly string Pin = ReleaseKeyManifestVerifier.PinOf(ReleaseCertificate);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp root, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rp-update-").FullName;
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero));
    private readonly Release _release = new();
    private readonly FakeInstaller _installer = new();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Staging => Path.Join(_root, "updates", "staging");

    [Fact]
    public async Task Signed_release_is_staged_then_installed_only_in_the_window_and_not_while_postponed()
    {
        // The flow is: check, save, postpone, save, reload, then try to install.
        var coordinator = Coordinator();
        var store = new UpdateStateStore(new PhysicalFileSystem(), Staging);

        var check = await coordinator.RunCheckAsync(Caller, await store.LoadAsync(None), None);
        await store.SaveAsync(check.State, None);

        Assert.Equal(UpdateCycleOutcome.Staged, check.Outcome);
        Assert.Equal(_release.Package, File.ReadAllBytes(Path.Join(Staging, "1.3.0.msi")));
        // At 12:00 the staged package is outside the window, so nothing launches.
        Assert.Equal(InstallDecision.OutsideWindow, coordinator.TryInstall(check.State, TimeZoneInfo.Utc));

        var (outcome, postponed) = coordinator.Postpone(check.State);
        await store.SaveAsync(postponed, None);
        _time.Advance(TimeSpan.FromHours(11)); // 23:00, inside the window
        // A fresh store reads the saved file, as after a restart. The postpone count and staged
        // version must survive the reload.
        var restarted = await new UpdateStateStore(new PhysicalFileSystem(), Staging).LoadAsync(None);

        Assert.Equal((PostponeOutcome.Postponed, 1, "1.3.0"), (outcome, restarted.PostponeCount, restarted.StagedVersion));
        Assert.Equal(InstallDecision.Postponed, coordinator.TryInstall(restarted, TimeZoneInfo.Utc));
        Assert.Empty(_installer.Launched);

        // 11 + 24 hours later it is 23:00 the next day: back inside the window and past the
        // 24-hour postponement. The install launches once, with the staged path and version.
        _time.Advance(TimeSpan.FromHours(24));
        Assert.Equal(InstallDecision.Installed, coordinator.TryInstall(restarted, TimeZoneInfo.Utc));
        Assert.Equal(new[] { (Path.Join(Staging, "1.3.0.msi"), "1.3.0") }, _installer.Launched);
    }

    [Fact]
    public void Postpones_stop_at_the_limit_and_each_lasts_its_duration()
    {
        var coordinator = Coordinator();
        var state = UpdateState.Empty with { StagedVersion = "1.3.0" };
        // Three postpones succeed. The fourth returns LimitReached and leaves the count at 3.
        for (int i = 0; i < 3; i++)
        {
            (var outcome, state) = coordinator.Postpone(state);
            Assert.Equal(PostponeOutcome.Postponed, outcome);
        }

        Assert.Equal((PostponeOutcome.LimitReached, 3), (coordinator.Postpone(state).Outcome, coordinator.Postpone(state).State.PostponeCount));
        // The postponement still holds at 23 hours and has ended at exactly 24 hours, so the end
        // is exclusive.
        Assert.True(UpdatePostponePolicy.IsCurrentlyPostponed(state, TimeSpan.FromHours(24), _time.GetUtcNow().AddHours(23)));
        Assert.False(UpdatePostponePolicy.IsCurrentlyPostponed(state, TimeSpan.FromHours(24), _time.GetUtcNow().AddHours(24)));
    }

    [Theory]
    [InlineData("1.2.2", "1.0.0", "Downgrade")]
    [InlineData("1.2.3", "1.0.0", "Equal")]
    [InlineData("1.3.0", "1.2.4", "BelowMinSupported")]
    [InlineData("2.0.0", "1.2.3", null)]
    public async Task Version_gate_needs_a_newer_release_and_a_supported_current_version(
        string version, string minSupported, string? refusal)
    {
        // The current version is 1.2.3. 1.2.2 is a downgrade and 1.2.3 is equal. With 1.3.0, the
        // minimum supported version 1.2.4 is above the current one. 2.0.0 with minimum 1.2.3
        // passes and is staged.
        _release.Version = version;
        _release.MinSupported = minSupported;

        var result = await Coordinator().RunCheckAsync(Caller, UpdateState.Empty, None);

        Assert.Equal(refusal is null ? UpdateCycleOutcome.Staged : UpdateCycleOutcome.VersionGated, result.Outcome);
        Assert.Equal(refusal, result.ReasonCode);
    }

    [Theory]
    [InlineData("other_key", UpdateCycleOutcome.ManifestSignatureInvalid, "update_manifest_signature_invalid")]
    [InlineData("signed_mismatch", UpdateCycleOutcome.ManifestSignatureInvalid, "update_signed_manifest_mismatch")]
    [InlineData("unsigned", UpdateCycleOutcome.ManifestSignatureInvalid, "update_manifest_signature_missing")]
    [InlineData("bad_field", UpdateCycleOutcome.ManifestInvalid, "packageSha256")]
    [InlineData("no_release", UpdateCycleOutcome.NothingAvailable, "no_release")]
    [InlineData("withdrawn", UpdateCycleOutcome.StagingFailed, "release_withdrawn")]
    [InlineData("hash_mismatch", UpdateCycleOutcome.StagingFailed, "update_package_hash_mismatch")]
    public async Task Refused_manifests_and_packages_stage_nothing_and_drop_the_staged_one(
        string fault, UpdateCycleOutcome expected, string reason)
    {
        // Each refusal must delete this earlier staged package, clear the staged version and reset
        // the postpone count of 2 to 0.
        string previous = Path.Join(Staging, "1.2.9.msi");
        Directory.CreateDirectory(Staging);
        File.WriteAllBytes(previous, [1]);
        var state = UpdateState.Empty with { StagedVersion = "1.2.9", StagedFilePath = previous, PostponeCount = 2 };
        switch (fault)
        {
            // A new key whose certificate does not match the pin.
            case "other_key": _release.SigningKey = ECDsa.Create(ECCurve.NamedCurves.nistP256); break;
            // The signed inner manifest names a different version than the envelope.
            case "signed_mismatch": _release.SignedVersion = "1.4.0"; break;
            case "unsigned": _release.Signed = false; break;
            // An uppercase hash in the envelope fails validation, and the reason names the field
            // packageSha256.
            case "bad_field": _release.EnvelopeSha = _release.Sha.ToUpperInvariant(); break;
            case "no_release": _release.ManifestRefusal = (404, "no_release"); break;
            case "withdrawn": _release.PackageRefusal = (410, "release_withdrawn"); break;
            // Sha was computed over the original bytes, so new package bytes no longer match it.
            case "hash_mismatch": _release.Package = [9, 9, 9, 9]; break;
        }

        var result = await Coordinator().RunCheckAsync(Caller, state, None);

        Assert.Equal((expected, reason), (result.Outcome, result.ReasonCode));
        Assert.Equal((null, 0), (result.State.StagedVersion, result.State.PostponeCount));
        Assert.Empty(Directory.GetFiles(Staging));
    }

    [Theory]
    [InlineData("tampered", InstallDecision.Untrusted)]
    [InlineData("wrong_version", InstallDecision.VersionMismatch)]
    [InlineData("wrong_channel", InstallDecision.Untrusted)]
    [InlineData("launch_refused", InstallDecision.LaunchFailed)]
    [InlineData("authenticode_mode", InstallDecision.Untrusted)]
    public async Task Install_rechecks_the_staged_package_before_launching(string fault, InstallDecision expected)
    {
        // This stages with the default release-key trust, then advances to 23:00, inside the
        // window. Each fault is applied after staging, so only the install-time recheck can catch
        // it.
        var staged = (await Coordinator().RunCheckAsync(Caller, UpdateState.Empty, None)).State;
        _time.Advance(TimeSpan.FromHours(11));
        switch (fault)
        {
            case "tampered": File.AppendAllText(staged.StagedFilePath!, "x"); break;
            case "wrong_version": _installer.Version = "1.3.1"; break;
            case "wrong_channel": _installer.Channel = "stable"; break;
            case "launch_refused": _installer.Result = InstallerLaunchResult.Refused; break;
        }

        // A pinned publisher switches trust to Authenticode, so a package staged under the release
        // key is untrusted.
        var coordinator = Coordinator(fault == "authenticode_mode" ? "sha256:ab" : "");

        Assert.Equal(expected, coordinator.TryInstall(staged, TimeZoneInfo.Utc));
        // Only a refused launch reaches Launch; every other fault stops before it.
        Assert.Equal(fault == "launch_refused" ? 1 : 0, _installer.Launched.Count);
    }

    [Theory]
    [InlineData("good", ReleaseKeyVerdict.Verified)]
    [InlineData("pin_invalid", ReleaseKeyVerdict.PinInvalid)]
    [InlineData("other_pin", ReleaseKeyVerdict.PinMismatch)]
    [InlineData("other_bytes", ReleaseKeyVerdict.DigestMismatch)]
    [InlineData("attached", ReleaseKeyVerdict.NotDetached)]
    [InlineData("trailing_byte", ReleaseKeyVerdict.Malformed)]
    [InlineData("p384", ReleaseKeyVerdict.UnsupportedAlgorithm)]
    public void Release_key_signatures_must_be_detached_by_the_pinned_p256_key_over_these_bytes(
        string fault, ReleaseKeyVerdict expected)
    {
        byte[] manifest = "{\"channel\":\"pilot\"}"u8.ToArray();
        // A P-384 key is made only for that case. Disposing a null using-variable is a no-op.
        using var key = fault == "p384" ? ECDsa.Create(ECCurve.NamedCurves.nistP384) : null;
        using var certificate = key is null ? null : SelfSigned(key);
        // For other_bytes, one extra byte is signed, so the digest does not match the verified
        // manifest.
        byte[] signature = Sign(fault == "other_bytes" ? [.. manifest, 32] : manifest,
            certificate ?? ReleaseCertificate, detached: fault != "attached");
        // An uppercase pin is rejected as invalid. A pin of 64 zeros is well formed but matches no
        // certificate. The P-384 pin matches its own certificate, so only the algorithm fails.
        string pin = fault switch
        {
            "pin_invalid" => Pin.ToUpperInvariant(),
            "other_pin" => new string('0', 64),
            "p384" => ReleaseKeyManifestVerifier.PinOf(certificate!),
            _ => Pin,
        };

        // A zero byte appended after the DER encoding makes the signature malformed.
        var verdict = ReleaseKeyManifestVerifier.Verify(manifest,
            fault == "trailing_byte" ? [.. signature, 0] : signature, ReleaseKeyManifestVerifier.CmsDetachedFormat, pin);

        Assert.Equal(expected, verdict);
    }

    [Theory]
    [InlineData("", "pin", "pilot", UpdateTrustMode.ReleaseKey, null)]
    [InlineData("", "pin", "stable", UpdateTrustMode.None, "update_pinned_publisher_missing")]
    [InlineData("sha256:ab", "pin", "stable", UpdateTrustMode.Authenticode, null)]
    [InlineData("", "", "pilot", UpdateTrustMode.None, "update_pinned_publisher_missing")]
    [InlineData("", "PIN", "pilot", UpdateTrustMode.ReleaseKey, "update_manifest_key_pin_invalid")]
    public void Trust_mode_follows_the_pins_and_stable_never_takes_a_key_alone(
        string publisher, string pin, string channel, UpdateTrustMode mode, string? refusal)
    {
        // Pilot with only a key pin uses ReleaseKey trust. Stable with only a key pin gets no
        // trust mode and fails validation. Any pinned publisher selects Authenticode. An uppercase
        // pin keeps ReleaseKey mode but Validate rejects the pin.
        var options = Options(publisher) with
        {
            Channel = channel,
            ManifestKeyPin = pin switch { "pin" => Pin, "PIN" => Pin.ToUpperInvariant(), _ => "" },
        };

        Assert.Equal(mode, options.TrustMode);
        // Validate runs through Record.Exception, so the refusal reason is the exception message,
        // and null means it passed.
        Assert.Equal(refusal, Record.Exception(options.Validate)?.Message);
    }

    [Theory]
    [InlineData(22, 0, true)]
    [InlineData(4, 59, true)]
    [InlineData(5, 0, false)]
    public void Window_wraps_past_midnight_in_local_time(int hour, int minute, bool inside)
    {
        // The zone is a fixed UTC+2. Each case converts local wall time to UTC, so the check must
        // map back to local time. 22:00 and 04:59 are inside the window that wraps past midnight;
        // 05:00 is outside, so the end is exclusive.
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2");
        var nowUtc = new DateTimeOffset(2030, 1, 1, hour, minute, 0, TimeSpan.FromHours(2)).ToUniversalTime();

        Assert.Equal(inside, UpdateWindow.IsWithin(new TimeOnly(22, 0), new TimeOnly(5, 0), nowUtc, zone));
    }

    /// <summary>
    /// The current version is 1.2.3 (default if it fails to parse). An empty publisher leaves trust
    /// to the release-key pin on pilot.
    /// </summary>
    private UpdateOptions Options(string publisher = "") => new()
    {
        Enabled = true,
        Channel = "pilot",
        CurrentVersion = RpProductVersion.TryParse("1.2.3", out var current) ? current : default,
        PinnedPublisher = publisher,
        ManifestKeyPin = Pin,
        StagingDirectory = Staging,
    };

    private UpdateCoordinator Coordinator(string publisher = "")
    {
        // The handler is passed as the HTTP handler, so manifest and package requests never leave
        // the process.
        var api = new RpApiClient(new RpApiOptions { BaseUrl = new Uri("https://rp.test/") },
            ApiRateState.CreateDefault(_time), _time, _release);
        // The fake installer is passed twice: once as the launcher and once as the version and
        // channel reader.
        return new UpdateCoordinator(api, new PhysicalFileSystem(), ReleaseKeySignatureVerifier.Instance, _installer,
            _time, Options(publisher), _installer);
    }

    /// <summary>
    /// The certificate's validity uses the real clock, not the fake one.
    /// </summary>
    private static X509Certificate2 SelfSigned(ECDsa key) =>
        new CertificateRequest("CN=Release test key", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

    /// <summary>
    /// The release-key form: a DER CMS SignedData, detached over the manifest bytes, one ECDSA signer with its
    /// certificate, SHA-256, signed attributes (content type, message digest, signing time).
    /// </summary>
    private static byte[] Sign(byte[] manifest, X509Certificate2 certificate, bool detached = true)
    {
        var cms = new SignedCms(new ContentInfo(manifest), detached);
        // ComputeSignature adds the content type and message digest attributes itself; only the
        // signing time is added here.
        var signer = new CmsSigner(certificate) { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") };
        signer.SignedAttributes.Add(new Pkcs9SigningTime());
        cms.ComputeSignature(signer);
        return cms.Encode();
    }

    /// <summary>Answers the manifest and package routes the way the RP server does.</summary>
    private sealed class Release : HttpMessageHandler
    {
        public string Version { get; set; } = "1.3.0";
        public string? SignedVersion { get; set; }
        public string MinSupported { get; set; } = "1.0.0";
        public byte[] Package { get; set; } = Encoding.UTF8.GetBytes("msi bytes");
        public string Sha { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("msi bytes")));
        public string? EnvelopeSha { get; set; }
        public bool Signed { get; set; } = true;
        public ECDsa? SigningKey { get; set; }
        public (int Status, string Code)? ManifestRefusal { get; set; }
        public (int Status, string Code)? PackageRefusal { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the manifest path is treated as the manifest; any other request is answered as
            // the package download.
            bool manifest = request.RequestUri!.AbsolutePath == "/rp/v1/updates/manifest";
            // A configured refusal returns its status with a JSON body that carries the reason
            // code.
            if ((manifest ? ManifestRefusal : PackageRefusal) is { } refusal)
                return Answer(refusal.Status, new StringContent($"{{\"code\":\"{refusal.Code}\"}}"));
            if (!manifest)
                return Answer(200, new ByteArrayContent(Package));

            // The signed manifest uses SignedVersion when it is set, so the signed version can
            // differ from the envelope's.
            byte[] signed = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["channel"] = "pilot", ["version"] = SignedVersion ?? Version, ["minSupportedVersion"] = MinSupported,
                ["packageSha256"] = Sha, ["packageSize"] = Package.Length,
            });
            using var key = SigningKey;
            // With SigningKey set, the signature comes from a fresh self-signed certificate that
            // the pin does not match.
            byte[]? signature = Signed ? Sign(signed, key is null ? ReleaseCertificate : SelfSigned(key)) : null;
            // Null entries are dropped, so an unsigned manifest leaves out the signature and
            // format fields entirely.
            string body = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["channel"] = "pilot", ["version"] = Version, ["publishedAt"] = "2030-01-01T00:00:00Z",
                ["packageSize"] = Package.Length, ["packageSha256"] = EnvelopeSha ?? Sha,
                ["minSupportedVersion"] = MinSupported, ["manifest"] = Convert.ToBase64String(signed),
                ["signature"] = signature is null ? null : Convert.ToBase64String(signature),
                ["signatureFormat"] = signature is null ? null : ReleaseKeyManifestVerifier.CmsDetachedFormat,
            }.Where(p => p.Value is not null).ToDictionary());
            return Answer(200, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        private static Task<HttpResponseMessage> Answer(int status, HttpContent content) =>
            Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = content });
    }

    /// <summary>The installer seams: records launches and reads the MSI's version and channel as set.</summary>
    private sealed class FakeInstaller : IInstallerLauncher, IInstallerVersionReader
    {
        public List<(string Path, string Version)> Launched { get; } = [];
        public string Version { get; set; } = "1.3.0";
        public string Channel { get; set; } = "pilot";
        public InstallerLaunchResult Result { get; set; } = InstallerLaunchResult.Launched;

        public InstallerLaunchResult Launch(string stagedFilePath, RpProductVersion version)
        {
            // Each launch is recorded before the configured result is returned, so a refused
            // launch is still counted.
            Launched.Add((stagedFilePath, version.ToString()));
            return Result;
        }

        /// <summary>
        /// An unparseable configured version reads as null.
        /// </summary>
        public RpProductVersion? ReadProductVersion(string stagedFilePath) =>
            RpProductVersion.TryParse(Version, out var version) ? version : null;

        public string? ReadUpdateChannel(string stagedFilePath) => Channel;
    }
}
