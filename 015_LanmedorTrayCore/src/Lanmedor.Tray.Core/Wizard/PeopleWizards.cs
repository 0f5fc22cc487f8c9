using Lanmedor.Tray.Core.Access;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Contracts.Settings;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>
/// W2 (<c>specs/013-access-plane-ux</c>): gives standard users access to company
/// data — who may view it, who may also manage it. The people it lets you pick
/// are the accounts it can see.
/// </summary>
public sealed class CompanyAccessWizard : AccessWizardBase
{
    /// <summary>The first assignment of this wizard: everyone is unassigned, so the subordinate question is asked.</summary>
    private bool _firstAssignment;

    /// <summary>The policy companies, in id order.</summary>
    private IReadOnlyList<string> _companies = [];

    /// <summary>The working draft: per policy company, the viewer and the manager sure ids, added to and removed from as the run goes.</summary>
    private readonly Dictionary<string, (HashSet<string> Viewers, HashSet<string> Managers)> _working = new(StringComparer.Ordinal);

    /// <summary>What each people screen ticked when it opened, to turn the next screen's ticking into additions and removals.</summary>
    private readonly Dictionary<WizardScreen, HashSet<string>> _ticked = [];

    /// <summary>Creates the wizard over <paramref name="context"/>.</summary>
    public CompanyAccessWizard(ShellContext context) : base(context, "W2_Title")
    {
    }

    /// <inheritdoc />
    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        await LoadPolicyAsync(cancellationToken);
        if (Policy.Exists && !Policy.Usable)
        {
            return UnusableScreen();
        }

        await LoadAccountsAsync(cancellationToken);
        _companies = await CompanyIdsAsync(cancellationToken);
        _working.Clear();
        foreach (CompanyAccessV1 entry in Document.Companies ?? [])
        {
            _working[entry.CompanyId] = (
                (entry.Viewers ?? []).ToHashSet(StringComparer.Ordinal),
                (entry.Managers ?? []).ToHashSet(StringComparer.Ordinal));
        }

        _firstAssignment = (Document.Companies?.Count ?? 0) == 0;

        // No company data for this site: say the page has nothing to act on,
        // in the page's own terms rather than as an empty table.
        if (_companies.Count == 0)
        {
            return Closing("noCompany", "W2_Hub_Title", T("W2_NoCompany"), null);
        }

        List<WizardOption> options = [Option("assign", "W2_Opt_Assign")];
        if (!_firstAssignment)
        {
            options.Add(Option("remove", "W2_Opt_Remove"));
            options.Add(Option("modelA", "W2_Opt_ModelA"));
        }

        WizardScreen hub = Choice("hub", "W2_Hub_Title", T(_firstAssignment ? "W2_ModelA" : "W2_ModelB"), "assign", options.ToArray());
        return new WizardScreen(hub.Id, hub.Kind, hub.Title) { Text = hub.Text, Options = hub.Options, Lines = Table() }.WithDefault("assign");
    }

    /// <summary>The current company/people table, one line per company.</summary>
    private IReadOnlyList<string> Table()
    {
        List<string> lines = [];
        lines.AddRange(_companies.Select(id => _working.TryGetValue(id, out (HashSet<string> Viewers, HashSet<string> Managers) work) && work.Viewers.Count + work.Managers.Count > 0
            ? F("W2_Row_Invariant", id, string.Join(", ", work.Managers.Select(s => F("W2_Manages", NameOf(s)))
                .Concat(work.Viewers.Select(s => F("W2_Views", NameOf(s)))))) // managers before viewers, a manager is also a viewer
            : F("W2_Row_Invariant", id, T(_firstAssignment ? "W2_Everyone" : "W2_AdminsOnly"))));
        return lines;
    }

    /// <inheritdoc />
    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        GuidedStep step = current.Id switch
        {
            "unusable" => new GuidedStep.Finish(),
            "noCompany" => new GuidedStep.Finish(),
            "hub" => current.SelectedId switch
            {
                "assign" => new GuidedStep.Show(CompanyScreen(_companies)),
                "remove" => new GuidedStep.Show(RemoveScreen()),
                "modelA" => new GuidedStep.Show(Info("modelA.consequence", "Wiz_Consequence_Title", T("W2_ModelA_Consequence"))),
                _ => new GuidedStep.Finish()
            },
            "assign.company" => new GuidedStep.Show(PeopleScreen(current.SelectedId ?? string.Empty)),
            "assign.people" => Added(current).Count > 0 ? new GuidedStep.Show(Choice(
                "assign.level",
                "W2_Level_Title",
                T("W2_Level_Text"),
                "view",
                Option("view", "W2_Level_View"),
                Option("manage", "W2_Level_Manage"))) : AfterPeople(null),
            "assign.level" => AfterPeople(current.SelectedId),
            "assign.others" => current.SelectedId == "assignOthers" ? new GuidedStep.Show(CompanyScreen(Unassigned())) : ProposalOrModelA(),
            "remove.which" => new GuidedStep.Show(Info("remove.consequence", "Wiz_Consequence_Title", RemoveConsequence(current))),
            "remove.consequence" => RemoveProposal(),
            "modelA.consequence" or "back.consequence" => Proposal(),
            _ => new GuidedStep.Finish()
        };
        return Task.FromResult(step);
    }

    /// <summary>Names the companies, unticked: one chosen company per run (spec 013 §5.2, §7.2).</summary>
    private WizardScreen CompanyScreen(IReadOnlyList<string> companies)
        => Choice("assign.company", "W2_Company_Title", T("W2_Company_Text"), companies[0], companies.Select(id => new WizardOption(id, id)).ToArray());

    /// <summary>Picks who gets to view one company, from the accounts we can see.</summary>
    private WizardScreen PeopleScreen(string companyId)
    {
        HashSet<string> existing = _working.TryGetValue(companyId, out (HashSet<string> Viewers, HashSet<string> Managers) work)
            ? work.Viewers.Concat(work.Managers).ToHashSet(StringComparer.Ordinal)
            : [];
        WizardScreen screen = Accounts("assign.people", "W2_People_Title", F("W2_People_Text", companyId), AccountsList, multiSelect: true, groupsOnly: false, preselected: existing);
        _ticked[screen] = existing;
        return screen;
    }

    /// <summary>The accounts ticked on a people screen and not already assigned to that company.</summary>
    private List<string> Added(WizardScreen people)
        => (people.Picker?.Picked ?? []).Select(p => p.Sid).Where(sid => _ticked.GetValueOrDefault(people)?.Contains(sid) != true).ToList();

    /// <summary>Continues past the people within a company: more companies, or the review — or, when nothing changed, says so.</summary>
    private GuidedStep AfterPeople(string? level)
    {
        // Read the chosen company and its people screen back from the history.
        string company = History.Last(s => s.Id == "assign.company").SelectedId ?? string.Empty;
        WizardScreen people = History.Last(s => s.Id == "assign.people");
        HashSet<string> now = (people.Picker?.Picked ?? []).Select(p => p.Sid).ToHashSet(StringComparer.Ordinal);
        HashSet<string> before = _ticked.GetValueOrDefault(people) ?? [];

        if (level is null && before.All(now.Contains))
        {
            return new GuidedStep.Stay(new Lanmedor.Tray.Core.ViewModels.Dialogs.InfoBarItem(Lanmedor.Tray.Core.Services.StatusTone.Neutral, T("Wiz_NothingChanges"), null));
        }

        if (!_working.TryGetValue(company, out (HashSet<string> Viewers, HashSet<string> Managers) work))
        {
            work = (new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal));
            _working[company] = work;
        }

        foreach (string removed in before.Where(s => !now.Contains(s)))
        {
            work.Viewers.Remove(removed);
            work.Managers.Remove(removed);
        }

        foreach (string added in Added(people))
        {
            if (level == "manage")
            {
                work.Managers.Add(added);
                work.Viewers.Remove(added); // only ever a higher level, never both
            }
            else
            {
                work.Viewers.Add(added);
                work.Managers.Remove(added);
            }
        }

        // On the first assignment the rest default to everyone, that is the model A
        // condition itself: ask whether they stay there or need an administrator.
        List<string> others = Unassigned();
        return _firstAssignment && others.Count < _companies.Count && others.Count > 0
            ? new GuidedStep.Show(Choice("assign.others", "W2_Others_Title", F("W2_Others_Text", string.Join(", ", others)), "assignOthers", Option("assignOthers", "W2_Others_Assign"), Option("adminOnly", "W2_Others_AdminOnly")))
            : ProposalOrModelA();
    }

    /// <summary>The scope changes as the data and Administrators confines, which needs one prompt before writing (spec 013 §5.4).</summary>
    private GuidedStep ProposalOrModelA() => BackToModelA(Entries())
        ? new GuidedStep.Show(Info("back.consequence", "Wiz_Consequence_Title", T("Wiz_BackToModelA")))
        : Proposal();

    /// <summary>What changes on this site once <paramref name="which"/> is removed, plus the fallback it would take — one screen of consequences (spec 013 §7.5).</summary>
    private string RemoveConsequence(WizardScreen which)
    {
        string[] ids = (which.SelectedId ?? string.Empty).Split('\u001F');
        bool last = ids.Length == 2 && BackToModelA(Entries(ids[0], ids[1]));
        string label = which.Selected?.Label ?? string.Empty;
        return last ? F("W2_Remove_LastConsequence", label) + " " + T("Wiz_BackToModelA") : F("W2_Remove_Consequence", label);
    }

    /// <summary>Company ids with no one on them at all.</summary>
    private List<string> Unassigned()
        => _companies.Where(id => !_working.TryGetValue(id, out (HashSet<string> Viewers, HashSet<string> Managers) work) || work.Viewers.Count + work.Managers.Count == 0).ToList();

    /// <summary>One screen listing every company/person assignment as current data, not an action (spec 013 §6.5).</summary>
    private WizardScreen RemoveScreen()
    {
        List<WizardOption> options = [];
        foreach ((string company, (HashSet<string> Viewers, HashSet<string> Managers) work) in _working.OrderBy(w => w.Key, StringComparer.Ordinal))
        {
            options.AddRange(work.Managers.Select(sid => new WizardOption(company + "\u001F" + sid, F("W2_Assignment_Invariant", company, NameOf(sid), T("W2_Level_Manage")))));
            options.AddRange(work.Viewers.Select(sid => new WizardOption(company + "\u001F" + sid, F("W2_Assignment_Invariant", company, NameOf(sid), T("W2_Level_View")))));
        }

        return options.Count > 0
            ? Choice("remove.which", "W2_Remove_Title", T("W2_Remove_Text"), options[0].Id, [.. options])
            : Closing("noCompany", "W2_Remove_Title", T("W2_NothingToRemove"), null);
    }

    /// <summary>Applies the removal, then runs toward the fallback.</summary>
    private GuidedStep.Propose RemoveProposal()
    {
        string[] ids = (History.Last(s => s.Id == "remove.which").SelectedId ?? string.Empty).Split('\u001F');
        if (ids.Length == 2 && _working.TryGetValue(ids[0], out (HashSet<string> Viewers, HashSet<string> Managers) work))
        {
            work.Viewers.Remove(ids[1]);
            work.Managers.Remove(ids[1]);
        }

        return Proposal();
    }

    /// <summary>Writes everything that is on screen; an empty list is the model A fallback, written as what it is: everyone.</summary>
    private GuidedStep.Propose Proposal()
    {
        List<CompanyAccessV1> entries = History.Any(s => s.Id == "modelA.consequence") ? [] : Entries();
        return ProposeDocument(Document with { Companies = entries.Count > 0 ? entries : null }, null, "W2_Result");
    }

    /// <summary>The working table as settings entries, one per company that is not left at everyone.</summary>
    private List<CompanyAccessV1> Entries(string? removeCompany = null, string? removeSid = null)
    {
        Dictionary<string, CompanyAccessV1> existing = (Document.Companies ?? []).ToDictionary(c => c.CompanyId, StringComparer.Ordinal);
        IEnumerable<string> Drop(IEnumerable<string> sids, string company)
            => string.Equals(company, removeCompany, StringComparison.Ordinal) ? sids.Where(s => !string.Equals(s, removeSid, StringComparison.Ordinal)) : sids;

        return _working
            .Where(w => w.Value.Viewers.Count + w.Value.Managers.Count > 0 || existing.ContainsKey(w.Key))
            .OrderBy(w => w.Key, StringComparer.Ordinal)
            .Select(w => (Viewers: Drop(w.Value.Viewers, w.Key).ToList(), Managers: Drop(w.Value.Managers, w.Key).ToList(), w.Key))
            .Select(w => (existing.GetValueOrDefault(w.Key) ?? new CompanyAccessV1 { CompanyId = w.Key }) with
            {
                Viewers = w.Viewers.Count > 0 ? new List<string>(w.Viewers.Order(StringComparer.Ordinal)) : null,
                Managers = w.Managers.Count > 0 ? new List<string>(w.Managers.Order(StringComparer.Ordinal)) : null
            })
            .Where(e => e.Viewers is not null || e.Managers is not null || e.OutboundOwnerCheck.GetValueOrDefault() != default)
            .ToList(); // the uncheckable-owner fact (spec 014 §7) is this wizard's settings to keep
    }
}
