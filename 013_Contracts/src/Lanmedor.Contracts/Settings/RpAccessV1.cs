namespace Lanmedor.Contracts.Settings;

/// <summary>
/// The lightweight grant a relay hands out from <c>POST /v1/access/request</c>:
/// which SID the relay treats as forms admin, which companies the caller is
/// entitled to, and the DAV endpoint where those forms live (RP-0018 §2.4.2
/// — WebDAV on the R2 custom domain, no SSO/Entra and no shared key).
/// </summary>
/// <remarks>
/// <para>
/// Not a dependency of any relay component — it is wire vocabulary between the
/// relay and its consumers, so lifecycle/versioning rules differ from
/// <see cref="LockFileV1"/> (RP-0018 §2.9). The rules below are RP-0018's.
/// </para>
/// <para>
/// <b>Unknown fields from a newer relay are ignored, not rejected.</b>
/// <see cref="SchemaVersion"/> is the <em>oldest</em> layout that still reads
/// every required field, not the current maximum. The rule a reader applies is
/// "accept any schemaVersion I know" — never string (in)equality against a
/// constant. Know <c>"1.0"</c> and a <c>"1.2"</c> document (added optional
/// members) must still read; requiring exact equality would strand every
/// well-formed new document.
/// </para>
/// <para>
/// <b>Record-level <c>with</c> is shallow and leaves the collection shared.</b>
/// <c>x with { AdminGroupSid = y }</c> rebinds the member but hands back the
/// <em>same</em> <see cref="Companies"/> instance. Do not mutate an
/// already-exposed value's collections.
/// </para>
/// </remarks>
public sealed record RpAccessV1
{
    /// <summary>The only body this build emits, and a read-compatibility floor for older ones.</summary>
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>
    /// The oldest layout that still reads every required field. This is
    /// <c>"1.0"</c>, <b>not</b> the current maximum — read with "any schemaVersion
    /// I know", never string equality against the constant above.
    /// </summary>
    public string SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Forms-admin SID. Not a secret.</summary>
    public string? AdminGroupSid { get; init; }

    /// <summary>
    /// The entitlement's self-description (RP-0070 §2.2.2), parsed from the
    /// server's <c>writeAccess</c> token by <see cref="AccessTokens"/>.
    /// </summary>
    /// <remarks>
    /// Agrees with <see cref="Companies"/> by the server's own construction
    /// (<c>derive_write_access</c>), but the product feeds its publish gate from
    /// <see cref="Companies"/> alone. <c>Unknown</c> (a future wire value this
    /// build cannot interpret) is a state the gate refuses in both directions.
    /// </remarks>
    public AccessWriteMode? WriteAccess { get; init; }

    /// <summary>
    /// Per-company WebDAV endpoint + per-principal rights (RP-0067 §2.7.1).
    /// Empty — unentitled, however the server signals it — stays an empty list.
    /// </summary>
    public IReadOnlyList<CompanyAccessV1>? Companies { get; init; }

    /// <summary>
    /// The relay admin's contact line (RP-0068/RP-0078 &#167;2.2).
    /// </summary>
    /// <remarks>
    /// A single-line string; the relay enforces <see cref="MaxAdminContactLength"/> chars
    /// and strips CR/LF. Raw here, not sanitised. Absent on documents from relays
    /// predating the field (optional, RP-0078 &#167;9).
    /// </remarks>
    public string? AdminContact { get; init; }

    /// <summary>
    /// Max length the relay's input model caps <see cref="AdminContact"/> at
    /// (RP-0078 §2.2). Mirror of the relay's own cap, like <see cref="CurrentSchemaVersion"/>.
    /// </summary>
    public const int MaxAdminContactLength = 200;
}
