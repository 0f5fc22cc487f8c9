using System.Globalization;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Shell;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>Why the user is asking an administrator.</summary>
public static class AskAdminActions
{
    public const string Key = "key";
    public const string Company = "company";
    public const string Folder = "folder";
    public const string Settings = "settings";
    public const string Access = "access";
    public const string Other = "other";

    public static IReadOnlyList<string> All { get; } = [Key, Company, Folder, Settings, Access, Other];
}

/// <summary>
/// The helper screen: it shows the named administrators or company contact the service gave us and prepares a
/// prefilled request the user copies and sends to that person themselves.
/// </summary>
public sealed class AskAdminWizard : GuidedWizard
{
    private readonly string _action;
    private GetAdminContactsResult? _contacts;

    public AskAdminWizard(ShellContext context, string? action = null)
        : base(context, "W10_Title")
    {
        _action = action is not null && AskAdminActions.All.Contains(action, StringComparer.Ordinal) ? action : AskAdminActions.Settings;
    }

    protected override async Task<WizardScreen> FirstScreenAsync(CancellationToken cancellationToken)
    {
        try
        {
            _contacts = await Client.GetAdminContactsAsync(cancellationToken).ConfigureAwait(true);
            Context.AccessUi.ContactCache.Save(_contacts);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or IpcRefusedException)
        {
            // When the service cannot answer, the last answer it returned is what this screen falls back to.
            _contacts = Context.AccessUi.ContactCache.Load();
        }

        return Info("who", "W10_Who_Title", T("W10_Who_Text"), ContactLines(_contacts, Culture));
    }

    /// <summary>What the answer lets the screen say; an answer with nothing in it still says so, because a blank
    /// screen would be worse than the plainer instruction.</summary>
    internal static IReadOnlyList<string> ContactLines(GetAdminContactsResult? contacts, CultureInfo culture)
    {
        if (contacts is null)
        {
            return [UiStrings.Wizards.Get("W10_NoContacts", culture)];
        }

        List<string> lines = [];
        if (contacts.AdminNames.Count > 0)
        {
            lines.Add(UiStrings.Wizards.Format(contacts.NamesAreGroup ? "W10_AdminGroup" : "W10_Admins", culture, string.Join(", ", contacts.AdminNames)));
        }
        if (!string.IsNullOrWhiteSpace(contacts.Contact))
        {
            lines.Add(UiStrings.Wizards.Format("W10_Contact", culture, contacts.Contact));
        }
        return lines.Count > 0 ? lines : [UiStrings.Wizards.Get("W10_NoContacts", culture)];
    }

    protected override Task<GuidedStep> NextAsync(WizardScreen current, CancellationToken cancellationToken)
    {
        GuidedStep step = current.Id switch
        {
            "who" => new GuidedStep.Show(Choice("what", "W10_What_Title", T("W10_What_Text"), _action, [.. AskAdminActions.All.Select(a => new WizardOption(a, T("W10_Action_" + a)))])),
            "what" => new GuidedStep.Show(new WizardScreen("details", WizardScreenKind.Text, T("W10_Details_Title")) { Text = T("W10_Details_Text"), MaxLength = MaxDetails }),
            "details" => new GuidedStep.Show(Request(History.Last(s => s.Id == "what").Selected?.Label ?? string.Empty, current.TextValue.Trim())),
            _ => new GuidedStep.Finish(),
        };
        return Task.FromResult(step);
    }

    internal const int MaxDetails = 300;

    private WizardScreen Request(string wanted, string details)
    {
        var identity = Context.AccessUi.Identity;
        // The machine name comes first so the person reading it can see at a glance which computer the request
        // is about.
        var requestText = F("W10_Request_Text", identity.ComputerName, wanted, identity.AccountName, Context.Time.GetLocalNow().ToString("g", Culture), details.Length > 0 ? details : T("W10_NoDetails"));
        return new WizardScreen("request", WizardScreenKind.Info, T("W10_Request_Title"))
        {
            Text = T("W10_Request_Intro"),
            Lines = [requestText],
            CopyText = requestText,
            NextLabel = T("Wiz_Done"),
        };
    }
}
