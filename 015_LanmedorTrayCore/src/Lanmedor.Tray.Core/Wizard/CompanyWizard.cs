using Lanmedor.Contracts;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Settings;
using Lanmedor.Tray.Core.Settings;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// Adding a company, as one certain sequence: the key is tested first, its body decides first which branches
/// exist (design 8.1), and the settings change is submitted only once, for the whole company.
/// </summary>
public sealed class CompanyWizard
{
    readonly ICompanyKeyProbe _probe;
    readonly ChangeSession _session;

    SecretString? _key;
    /// <summary>
    /// These stay empty until SetModules and SetRouting succeed.
    /// </summary>
    IReadOnlyList<BranchSettingsV1> _branches = [];
    IReadOnlyList<RoutingSelection> _routing = [];
    readonly bool _companyIdFromIdentity;

    /// <summary>
    /// The placeholder <see cref="CompanyId"/> of a new company's probe: the company does not exist yet, so
    /// there is no id to address it with. It is replaced by <c>TestKeyAsync</c> with the identity's own DIČ.
    /// </summary>
    public const string ProbeCompanyId = "new-company";

    /// <summary>
    /// Adding an existing company: the wizard holds the id the key was issued for and tests the key against
    /// it (Addon-47).
    /// </summary>
    public CompanyWizard(string companyId, ICompanyKeyProbe probe, ISettingsChangeClient client)
        : this(companyId, probe, client, false)
    {
    }

    CompanyWizard(string companyId, ICompanyKeyProbe probe, ISettingsChangeClient client,
        bool companyIdFromIdentity)
    {
        // For a new company this is the placeholder id until TestKeyAsync replaces it.
        ArgumentException.ThrowIfNullOrWhiteSpace(companyId);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(client);

        CompanyId = companyId;
        _probe = probe;
        _session = new ChangeSession(client);
        _companyIdFromIdentity = companyIdFromIdentity;
    }

    /// <summary>
    /// Adding a new company: the key is tested under <see cref="ProbeCompanyId"/>, and the company takes the
    /// tested key's DIČ as its id.
    /// </summary>
    public static CompanyWizard ForNewCompany(ICompanyKeyProbe probe, ISettingsChangeClient client) =>
        new(ProbeCompanyId, probe, client, true);

    /// <summary>
    /// The lane warnings the key test reported.
    /// </summary>
    public IReadOnlyList<string> LaneWarnings { get; private set; } = [];

    /// <summary>
    /// The company the wizard adds.
    /// </summary>
    public string CompanyId { get; private set; }

    /// <summary>
    /// The dialog page the wizard is on.
    /// </summary>
    public WizardStep Step { get; private set; } = WizardStep.EnterKey;

    /// <summary>
    /// The mode of the tested key.
    /// </summary>
    public CompanyMode SelectedMode { get; private set; }

    /// <summary>
    /// The tested key's own identity.
    /// </summary>
    public KeyIdentity? Identity { get; private set; }

    /// <summary>
    /// The tenant DIČ digits a new company's key test carried without an identity, when that test was
    /// refused for it; the dialog can prefill the DIČ from these.
    /// </summary>
    public string? TenantWithoutDic { get; private set; }

    /// <summary>
    /// The tested key's <c>keyExpirationDate</c> — prefilled from the body when the server carries one, but
    /// for a <c>d39.dic.*</c> the user still reads the real date off the delivered document (10.8).
    /// </summary>
    public DateTimeOffset? PrefilledExpiresAtUtc => Identity?.ExpiresAt;

    /// <summary>
    /// The key's expiry for the company's record — taken from what the key delivers, or set by hand for a d39 key.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc { get; private set; }

    /// <summary>
    /// The DIČ the user typed to confirm a keyless d39 company's identity.
    /// </summary>
    public string? TypedDic { get; private set; }

    /// <summary>
    /// The refusal code from the probe, when a step was refused.
    /// </summary>
    public string? RefusalCode { get; private set; }

    /// <summary>
    /// The summary lines for the settings change, once it was proposed (design 13.8).
    /// </summary>
    public IReadOnlyList<SummaryLine> Summary => _session.Summary;

    /// <summary>
    /// The hash the counter-signed change must carry.
    /// </summary>
    public string? SummaryHash => _session.SummaryHash;

    /// <summary>
    /// The installation notice the dialog shows.
    /// </summary>
    public static SummaryLine InstallationNotice => TrayText.Label("D39Notice");

    /// <summary>
    /// This is true from a successful key test until a proposal or cancel takes the key.
    /// </summary>
    internal bool HasPendingKey => _key is not null;

    /// <summary>
    /// Tests the key against the service: a validating one identifies the company.
    /// </summary>
    public async Task<bool> TestKeyAsync(string key, CompanyMode expectedMode, CancellationToken cancellationToken)
    {
        RequireStep(WizardStep.EnterKey);
        ArgumentException.ThrowIfNullOrEmpty(key);

        // This is set before the probe call, so it holds the expected mode even when the test
        // fails. ConfirmMode later compares against this value.
        SelectedMode = expectedMode;

        KeyTestOutcome outcome;
        try
        {
            // For a new company, CompanyId is still ProbeCompanyId at this point.
            outcome = await _probe.TestAsync(CompanyId, key, expectedMode, cancellationToken).ConfigureAwait(false);
        }
        catch (Ipc.IpcTimeoutException)
        {
            // A timeout drops the key and returns to EnterKey, so TestKeyAsync can be called
            // again. Every other step throws from RequireStep.
            return BackToStart();
        }

        if (!outcome.Ok)
        {
            // A refusal without a code from the probe falls back to "key_invalid".
            RefusalCode = outcome.RefusalCode ?? "key_invalid";
            Step = WizardStep.Refused;
            return false;
        }

        if (_companyIdFromIdentity)
        {
            // A new company is kept under its own DIČ, taken from the identity the test verified.
            var identity = outcome.Identity;

            if (identity is null || !IsDic(identity.Dic))
            {
                // A missing DIČ is reported apart only when the probe returned no identity but did
                // carry tenant digits. Only then are those digits and the lane warnings kept, so
                // the dialog can prefill the DIČ.
                if (outcome.Identity is null && outcome.TenantWithoutDic is { } tenant)
                {
                    RefusalCode = "wizard_identity_dic_missing";
                    TenantWithoutDic = tenant;
                    LaneWarnings = outcome.LaneWarnings ?? [];
                }
                else
                {
                    // An identity whose DIČ is not exactly ten ASCII digits is refused as an
                    // invalid DIČ, not as a missing identity.
                    RefusalCode = outcome.Identity is null ? "wizard_identity_missing" : "branch_dic_invalid";
                }

                Step = WizardStep.Refused;
                return false;
            }

            // The identity is non-null and its DIČ passed IsDic here, so the placeholder id is
            // replaced by a real one, e.g. "1234567890".
            CompanyId = identity.Dic!;
        }

        // The key is kept only after a successful test. Every refusal above returns before this
        // line and leaves _key as it was.
        _key = new SecretString(key);
        Identity = outcome.Identity;
        LaneWarnings = outcome.LaneWarnings ?? [];
        RefusalCode = null;
        Step = WizardStep.Modules;
        return true;
    }

    /// <summary>
    /// Takes the branches the chosen key's body carries (design 8.1 — allowed branches come from the key, not from the user).
    /// </summary>
    public bool SetModules(IReadOnlyList<BranchSettingsV1> branches)
    {
        RequireStep(WizardStep.Modules);
        ArgumentNullException.ThrowIfNull(branches);

        // A company without any branch is refused here, before anything is submitted.
        if (branches.Count == 0)
        {
            RefusalCode = "company_no_branches";
            Step = WizardStep.Refused;
            return false;
        }

        _branches = branches;
        RefusalCode = null;
        Step = WizardStep.Routing;
        return true;
    }

    /// <summary>
    /// Takes the company-wide document types — and, for a keyless d39 company, the DIČ the user typed to confirm its identity (13.3).
    /// </summary>
    public bool SetRouting(IReadOnlyList<RoutingSelection> routing, string typedDic)
    {
        RequireStep(WizardStep.Routing);
        ArgumentNullException.ThrowIfNull(routing);
        ArgumentException.ThrowIfNullOrEmpty(typedDic);

        // Identity may be null here, for example for an existing company whose test returned none.
        // A non-null result is the refusal code.
        var refusal = IdentityRule.Validate(
            Identity,
            typedDic,
            routing.Select(r => r.ParticipantId));

        if (refusal is not null)
        {
            RefusalCode = refusal;
            Step = WizardStep.Refused;
            return false;
        }

        _routing = routing;
        TypedDic = typedDic;
        RefusalCode = null;
        Step = WizardStep.Expiry;
        return true;
    }

    /// <summary>
    /// Takes the key's expiry — prefilled from the key body where the server delivers one, typed in for a
    /// <c>d39.dic.*</c> key from its own document (Addon-26 10.1, 10.8).
    /// </summary>
    public bool SetExpiry(DateTimeOffset? expiresAtUtc)
    {
        RequireStep(WizardStep.Expiry);

        // A null expiry is accepted and stored as is.
        ExpiresAtUtc = expiresAtUtc;
        Step = WizardStep.Mode;
        return true;
    }

    /// <summary>
    /// Confirms the key's mode after its badge (design 3.8): the confirmed mode must be the one that was tested.
    /// </summary>
    public bool ConfirmMode(CompanyMode mode)
    {
        RequireStep(WizardStep.Mode);

        if (mode != SelectedMode)
        {
            RefusalCode = "key_mode_mismatch";
            Step = WizardStep.Refused;
            return false;
        }

        RefusalCode = null;
        Step = WizardStep.Reviewing;
        return true;
    }

    /// <summary>
    /// Offers the whole change — key, branches and document types — for confirmation (design 13.8).
    /// </summary>
    public async Task<bool> ProposeAsync(RpSettingsV1 currentSettings, CancellationToken cancellationToken)
    {
        RequireStep(WizardStep.Reviewing);
        ArgumentNullException.ThrowIfNull(currentSettings);

        if (_key is null)
            throw new InvalidOperationException("TestKeyAsync must have succeeded before ProposeAsync.");

        if (_companyIdFromIdentity)
        {
            // The id a new company is kept under is the tested key's own DIČ.
            if (!string.Equals(CompanyId, Identity?.Dic, StringComparison.Ordinal))
                throw new InvalidOperationException("A new company's id must be the tested key's DIČ.");

            // The duplicate check applies only to a new company. An existing company's wizard goes
            // on to replace its record below.
            if (currentSettings.Companies.Any(c => string.Equals(c.CompanyId, CompanyId, StringComparison.Ordinal)))
            {
                // The company exists already: forget the key so the wizard cannot be confirmed again, and
                // refuse instead.
                _key = null;
                RefusalCode = "company_duplicate";
                Step = WizardStep.Refused;
                return false;
            }
        }

        // The company's record replaces any earlier one under the same id.
        var company = new CompanySettingsV1
        {
            CompanyId = CompanyId,
            Mode = SelectedMode,
            Branches = _branches,
            KeyExpiresAt = ExpiresAtUtc
        };

        // Any company record and any routing rules under this id are removed before the new ones
        // are added. Records of other companies are kept in their order. Settings with companies A
        // and B, where B is re-added, come out as A followed by the new B, and all of B's rules
        // become the selections made here, each active.
        var settings = currentSettings with
        {
            Companies = currentSettings.Companies.Where(c => !string.Equals(c.CompanyId, CompanyId, StringComparison.Ordinal)).Append(company).ToArray(),
            Routing = currentSettings.Routing.Where(r => !string.Equals(r.CompanyId, CompanyId, StringComparison.Ordinal)).Concat(_routing.Select(r => new RoutingRuleV1
            {
                ParticipantId = r.ParticipantId,
                CompanyId = CompanyId,
                Module = r.Module,
                Dic = r.Dic,
                Active = true
            })).ToArray()
        };

        // The key is revealed into the request and dropped from the wizard before the await.
        // Whether the proposal succeeds, is refused or times out, the wizard no longer holds the
        // key.
        var keys = new[] { new Ipc.KeyChangeWire(CompanyId, _key.Reveal()) };
        _key = null;

        bool applied;
        try
        {
            applied = await _session.ProposeAsync(new Ipc.ProposeChangeRequest(settings, keys), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Ipc.IpcTimeoutException)
        {
            return BackToStart();
        }

        // The session's refusal code is copied even on success, so a code from an earlier step
        // does not remain.
        RefusalCode = _session.RefusalCode;
        Step = applied ? WizardStep.AwaitingConfirmation : WizardStep.Refused;
        return applied;
    }

    /// <summary>
    /// Confirms the proposed change under the summary hash it was proposed with.
    /// </summary>
    public async Task<bool> ConfirmAsync(CancellationToken cancellationToken)
    {
        RequireStep(WizardStep.AwaitingConfirmation);

        var result = await _session.ConfirmAsync(cancellationToken).ConfigureAwait(false);
        RefusalCode = result.RefusalCode;
        // Only a result carrying a settings version counts as confirmed. Anything else ends in
        // Refused with the result's code.
        Step = result.SettingsVersion is not null ? WizardStep.Confirmed : WizardStep.Refused;
        return Step == WizardStep.Confirmed;
    }

    /// <summary>
    /// Drops the change.
    /// </summary>
    public async Task CancelAsync(CancellationToken cancellationToken)
    {
        // If the session cancel throws, the key and step are left unchanged.
        await _session.CancelAsync(cancellationToken).ConfigureAwait(false);
        _key = null;
        Step = WizardStep.Cancelled;
    }

    /// <summary>
    /// For example, "1234567890" passes, while nine digits or a value containing letters fails.
    /// </summary>
    static bool IsDic(string? dic) => dic is { Length: 10 } && dic.All(char.IsAsciiDigit);

    /// <summary>
    /// A wedged helper leaves the test IPC without an answer; give the key back to re-enter and say why,
    /// rather than leaving the dialog mid-test (Addon-46 §5).
    /// </summary>
    private bool BackToStart()
    {
        _key = null;
        RefusalCode = "ipc_timeout";
        Step = WizardStep.EnterKey;
        return false;
    }

    /// <summary>
    /// An out-of-order call throws instead of returning false. Refused and Cancelled are not
    /// accepted by any step method.
    /// </summary>
    void RequireStep(WizardStep expected)
    {
        if (Step != expected)
            throw new InvalidOperationException($"The wizard is at {Step}, not {expected}.");
    }
}
