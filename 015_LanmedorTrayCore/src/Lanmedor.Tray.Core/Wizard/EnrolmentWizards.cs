/*
 * Defines what a company-key test returns and the probe that obtains it over the service pipe. The
 * probe first gets a client and checks the pipe server with the verifier. If the server is not
 * trusted it returns a refusal without sending the key. Otherwise it sends the test request and
 * maps the reply. The mapping separates a usable identity, which needs a DIC, from a tenant
 * reported without a DIC.
 */
using Lanmedor.Contracts;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>The identity-verification gate's input: what a test key returned.</summary>
public sealed record KeyIdentity(
    string TenantName,
    string Dic,
    IReadOnlyList<string> ParticipantIds,
    DateTimeOffset? ExpiresAt);

/// <summary>One test-key outcome.</summary>
public sealed record KeyTestOutcome(
    bool Ok,
    string? RefusalCode,
    KeyIdentity? Identity,
    IReadOnlyList<string>? LaneWarnings = null,
    string? TenantWithoutDic = null);

/// <summary>The seam the key steps drive.</summary>
public interface ICompanyKeyProbe
{
    Task<KeyTestOutcome> TestAsync(string companyId, string key, CompanyMode expectedMode, CancellationToken cancellationToken);
}

/// <summary>Tests a key over the service pipe, but only after the pipe server is
/// verified. An untrusted server is rejected before any key is sent.</summary>
public sealed class IpcCompanyKeyProbe : ICompanyKeyProbe
{
    private readonly IpcConnectionSource _connection;
    private readonly IPipeServerVerifier _verifier;

    public IpcCompanyKeyProbe(IpcConnectionSource connection, IPipeServerVerifier verifier)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
    }

    public async Task<KeyTestOutcome> TestAsync(string companyId, string key, CompanyMode expectedMode, CancellationToken cancellationToken)
    {
        IpcClient client = await _connection.GetAsync(cancellationToken).ConfigureAwait(false);
        // Verification happens on each call, before the request carrying the key is built.
        PipeServerVerdict verdict = client.VerifyServer(_verifier);
        if (!verdict.Trusted)
        {
            // A refusal without its own code gets the generic untrusted code.
            return new KeyTestOutcome(false, verdict.RefusalCode ?? "ipc_server_untrusted", null);
        }
        TestCompanyKeyResult result = await client.TestCompanyKeyAsync(
                new TestCompanyKeyRequest(companyId, key, expectedMode), cancellationToken)
            .ConfigureAwait(false);
        return Outcome(result);
    }

    /// <summary>The pure result mapping.</summary>
    internal static KeyTestOutcome Outcome(TestCompanyKeyResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return new KeyTestOutcome(
            result.Ok,
            result.RefusalCode,
            MapIdentity(result.Identity),
            result.LaneWarnings ?? Array.Empty<string>(),
            TenantWithoutDic(result.Identity));
    }

    /// <summary>
    /// For a reply whose identity has an empty DIC, the tenant name is returned, or an empty string
    /// if the name is null. A non-null value therefore marks the DIC-less case. With no identity,
    /// or with a DIC present, it returns null.
    /// </summary>
    private static string? TenantWithoutDic(KeyIdentityInfo? info)
        => info is not null && string.IsNullOrEmpty(info.Dic) ? info.TenantName ?? string.Empty : null;

    /// <summary>A key without a DIC yields no identity.</summary>
    internal static KeyIdentity? MapIdentity(KeyIdentityInfo? info)
    {
        // Complements TenantWithoutDic: for a non-null info exactly one of the two yields a value.
        if (info is null || string.IsNullOrEmpty(info.Dic))
        {
            return null;
        }
        // The participant ids are passed on as received.
        return new KeyIdentity(info.TenantName ?? string.Empty, info.Dic, info.ParticipantIds, info.ExpiresAtUtc);
    }
}
