/*
 * Sets the outbound owner check for one company in the access policy. The user picks a company,
 * then a mode (off, warn or enforce), then, for warn or enforce, the user accounts that act as
 * owners. The chosen company is read back from History on each step rather than kept in a field.
 * Entries rewrites only that company's entry in a copy of the company list, and Propose passes the
 * edited document to ProposeDocument. A policy that exists but is unusable stops the wizard before
 * accounts are loaded.
 */
using System.Collections.Frozen;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>Airlock-Auschecken für einen Mandanten. Ablauf: Wähler-Seite aus den Mandanten → Modus (aus/warnen/erzwingen)
/// → bei Prüfung: die Eigentümer dieses Mandanten per Kontensuche → Vorher/Nachher → übernehmen.</summary>
public sealed class OwnerCheckWizard : AccessWizardBase
{
    /// <summary>
    /// Filled in FirstScreenAsync. Its first ID is the preselected company.
    /// </summary>
    private IReadOnlyList<string> _companies = [];

    public OwnerCheckWizard(ShellContext context)
        : base(context, "W3_Title")
    {
    }

    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        await LoadPolicyAsync(cancellationToken).ConfigureAwait(true);
        if (Policy.Exists && !Policy.Usable)
        {
            return UnusableScreen();
        }

        await LoadAccountsAsync(cancellationToken).ConfigureAwait(true);
        IReadOnlyList<string> configured = await CompanyIdsAsync(cancellationToken).ConfigureAwait(true);
        _companies = configured;
        // With no companies the wizard closes. Otherwise each company ID serves as both the option
        // ID and its label.
        return _companies.Count == 0
            ? Closing("noCompany", "W3_Title", T("W2_NoCompany"))
            : Choice("company", "W3_Company_Title", T("W3_Company_Text"), _companies[0],
                _companies.Select(static id => new WizardOption(id, id)).ToArray());
    }

    /// <summary>
    /// Ordinal match on the company ID. Returns null when Companies is null or has no such entry.
    /// </summary>
    private CompanyAccessV1? EntryOf(string companyId) =>
        Document.Companies?.FirstOrDefault(c =>
            string.Equals(c.CompanyId, companyId, StringComparison.Ordinal));

    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        // The company comes from the "company" screen in History, or is empty if that screen was
        // never answered.
        string company = History.FirstOrDefault(static s => s.Id == "company")?.SelectedId ?? string.Empty;
        // Arm order matters. "Off" that would leave open paths first shows a consequence screen.
        // Otherwise "off" proposes at once. Warn and enforce go on to the owner picker, which is
        // preselected with the existing owners or, if there are none, the company's viewers
        // followed by its managers.
        GuidedStep next = current.Id switch
        {
            "company" => new GuidedStep.Show(ModeScreen(company)),
            // Verzicht nach Bestand ist eine Aussage, kein Nebeneffekt: noch vorhandene "jeder darf"-Wege benennen.
            "mode" when current.SelectedId == "off" && BackToModelA(Entries(company, OutboundOwnerCheck.Off, null)) =>
                new GuidedStep.Show(Info("off.consequence", "Wiz_Consequence_Title", T("Wiz_BackToModelA"))),
            "mode" or "off.consequence" when History.Last(static s => s.Id == "mode").SelectedId == "off" =>
                Propose(company, OutboundOwnerCheck.Off, null),
            "mode" => new GuidedStep.Show(Accounts("owners", "W3_Owners_Title", T("W3_Owners_Text"),
                AccountsList,
                multiSelect: true, groupsOnly: false,
                preselected: EntryOf(company)?.OutboundOwners is { Count: > 0 } owners
                    ? owners
                    : (EntryOf(company)?.Viewers ?? []).Concat(EntryOf(company)?.Managers ?? []),
                // Prüfung braucht Menschen: nur Benutzerkonten sind wählbar.
                include: static a => a.Kind == LocalAccountKind.User)),
            "owners" => Propose(company,
                History.Last(static s => s.Id == "mode").SelectedId == "enforce" ? OutboundOwnerCheck.Enforce : OutboundOwnerCheck.Warn,
                [.. current.Picker?.Picked.Select(static p => p.Sid) ?? []]),
            _ => new GuidedStep.Finish()
        };
        return Task.FromResult(next);
    }

    private WizardScreen ModeScreen(string company)
    {
        // A missing entry or an unset check shows as "off".
        OutboundOwnerCheck current = EntryOf(company)?.OutboundOwnerCheck ?? OutboundOwnerCheck.Off;
        // The extra warning is appended only when the document has no company entries, whether the
        // list is null or empty.
        string legacy = Document.Companies?.Count is 0 or null
            ? T("W3_Mode_Text") + " " + T("W3_ModelBWarning")
            : T("W3_Mode_Text");
        return Choice("mode", "W3_Mode_Title", legacy,
            current switch { OutboundOwnerCheck.Warn => "warn", OutboundOwnerCheck.Enforce => "enforce", _ => "off" },
            Option("off", "W3_Mode_Off"), Option("warn", "W3_Mode_Warn"), Option("enforce", "W3_Mode_Enforce"));
    }

    private GuidedStep.Propose Propose(string company, OutboundOwnerCheck mode, IReadOnlyList<string>? owners)
    {
        var list = Entries(company, mode, owners);
        // An empty list is stored as null rather than as an empty collection.
        return ProposeDocument(Document with { Companies = list.Count > 0 ? list : null }, null, "W3_Result");
    }

    /// <summary>Genau dieser Mandant beschrieben, alle anderen unverändert; übrige Felder des Eintrags bleiben wie sie
    /// sind. Die Ausgabe ist ordinal nach Mandanten-ID sortiert.</summary>
    private List<CompanyAccessV1> Entries(string company, OutboundOwnerCheck mode, IReadOnlyList<string>? owners)
    {
        // Every other company is carried over unchanged.
        var list = (Document.Companies ?? []).Where(c => !string.Equals(c.CompanyId, company, StringComparison.Ordinal)).ToList();
        // Off clears both the check and the owner list to null. The entry's other fields are
        // copied as they are.
        var entry = (EntryOf(company) ?? new CompanyAccessV1 { CompanyId = company }) with
        {
            OutboundOwnerCheck = mode == OutboundOwnerCheck.Off ? null : mode,
            OutboundOwners = mode == OutboundOwnerCheck.Off ? null : owners
        };
        // For example, a new company set to Off has no viewers, no managers and no check, so it is
        // left out entirely.
        if (entry.Viewers is not null || entry.Managers is not null || entry.OutboundOwnerCheck is not null)
        {
            list.Add(entry);
        }
        return [.. list.OrderBy(static e => e.CompanyId, StringComparer.Ordinal)];
    }
}
