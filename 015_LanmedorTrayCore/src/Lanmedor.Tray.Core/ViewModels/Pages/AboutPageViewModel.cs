using Lanmedor.Contracts.Settings;
using Lanmedor.Ipc;
using Lanmedor.Tray.Core.Mvvm;
using Lanmedor.Tray.Core.Presenters;
using Lanmedor.Tray.Core.Services;
using Lanmedor.Tray.Core.Shell;
using Lanmedor.Tray.Core.ViewModels.Dialogs;
using Lanmedor.Tray.Core.ViewModels.Settings;
using Lanmedor.Tray.Core.Wizard;
namespace Lanmedor.Tray.Core.ViewModels.Pages
{
    /// <summary>
    /// Version, the machine's data folder, the server the agent talks to
    /// and the desk administrator's portal (§82.3.16).
    /// </summary>
    public sealed class AboutPageViewModel : PageViewModel
    {
        /// <summary>
        /// Backing field for PortalError. HasPortalError reads this field, not the property, so
        /// both always agree.
        /// </summary>
        private string? _portalError;

        /// <summary>
        /// Version, with the release channel beside it when a release
        /// baked one in: the letter to support is asked for this string,
        /// and "1.2.3" and "1.2.3-rc.3" are not the same build to file
        /// against (§174.2.5).
        /// </summary>
        public string VersionText { get; }

        public AboutPageViewModel(ShellContext context)
            : base(PageId.About, context)
        {
            // With no channel baked in, the version shows alone. With one, the version and the
            // channel both go through the culture's "Updates_VersionChannel" format.
            string? channel = Context.Build.Channel;
            VersionText = channel is null
                ? Context.Build.Version
                : LaneText.Format("Updates_VersionChannel", Context.Culture, Context.Build.Version, channel);

            // The gate reads HasPortal, which rebuilds PortalLink on every read. OnStateChanged
            // re-queries the gate whenever Settings change.
            OpenPortalCommand = new AsyncRelayCommand(
                OpenPortalAsync, Context.Faults, () => HasPortal);

            // Only a Settings change matters to this page. OnStateChanged ignores every other
            // state property.
            Context.State.PropertyChanged += OnStateChanged;
        }

        /// <summary>
        /// The machine's own folder, under %ProgramData%
        /// (<c>Environment.SpecialFolder.CommonApplicationData</c>).
        /// </summary>
        public string DataFolder { get; } = Path.Join(
            Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolderOption.DoNotVerify),
            "WELVIVEL",
            "ResidentAgent");

        /// <summary>
        /// Host and port only, never the full <c>Server</c> URL (§171.5.1):
        /// <c>Server</c> may carry userinfo or a query.
        /// </summary>
        public string ServerText =>
            StatusPresenter.ServerHost(Context.State.Settings) ?? LaneText.Get("Common_NotSet", Context.Culture);

        /// <summary>
        /// Shows the host only, like ServerText. It falls back to "Common_NotSet" both when there
        /// are no settings and when the builder returns no link.
        /// </summary>
        public string PortalText => PortalLink?.Host ?? LaneText.Get("Common_NotSet", Context.Culture);

        public bool HasPortal => PortalLink is not null;

        public AsyncRelayCommand OpenPortalCommand { get; }

        /// <summary>
        /// The portal address built from the settings' <c>Server</c>; none
        /// while there are no settings (§171.2.6).
        /// </summary>
        private Uri? PortalLink
        {
            get
            {
                RpSettingsV1? settings = Context.State.Settings;
                // Built fresh on each read, never cached, so it always follows the current
                // settings.
                return settings is null ? null : PortalLinkBuilder.Build(settings.Server);
            }
        }

        /// <summary>
        /// Opens the desk administrator's portal through the agent
        /// (§171.2.6).
        /// </summary>
        /// <returns>Completes once the portal page has been opened.</returns>
        private async Task OpenPortalAsync(CancellationToken cancellationToken)
        {
            // Cleared first so a successful open leaves no earlier error on screen.
            PortalError = null;
            try
            {
                // The session is disposed on every path, including the caught exceptions below.
                await using IServiceSession session = Context.Sessions.Open();
                // ConfigureAwait(true) continues on the captured context, so PortalError's change
                // notification is raised there.
                PortalOpenOutcome outcome = await PortalLauncher
                    .OpenAsync(session, Context.Urls, cancellationToken)
                    .ConfigureAwait(true);
                // No portal address is news about the machine, not a
                // refused open.
                if (outcome == PortalOpenOutcome.NoPortalUrl)
                    PortalError = UiStrings.Tray.Get("PortalUrlUnset", Context.Culture);
            }
            catch (IpcTimeoutException)
            {
                // This catch is listed before the IOException/TimeoutException filter, so an IPC
                // timeout gets the timeout text rather than the unreachable one.
                PortalError = LaneText.Timeout(Context.Culture);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException)
            {
                // Any other exception is not caught here and leaves the command.
                PortalError = LaneText.Unreachable(Context.Culture);
            }
        }

        private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ServiceStateSource.Settings))
                return;
            OnPropertyChanged(nameof(ServerText));
            OnPropertyChanged(nameof(PortalText));
            OnPropertyChanged(nameof(HasPortal));
            // HasPortal may have flipped, so the command's gate is re-queried as well as the bound
            // properties.
            OpenPortalCommand.NotifyCanExecuteChanged();
        }

        public string? PortalError
        {
            get => _portalError;
            private set
            {
                // SetProperty reports true only on a real change, so HasPortalError is raised only
                // then.
                if (SetProperty(ref _portalError, value, nameof(PortalError)))
                    OnPropertyChanged(nameof(HasPortalError));
            }
        }

        public bool HasPortalError => _portalError is not null;
    }

    /// <summary>
    /// Access is what the wizards are about (§171.2.4): every admin
    /// inspection and repair wizard is started from this page.
    /// </summary>
    public sealed class AccessPageViewModel : PageViewModel
    {
        public AccessPageViewModel(ShellContext context)
            : base(PageId.Access, context)
        {
            // RpAdmin routes each wizard through Context.Writes.AdminCommand, so the admin gate
            // applies to all of them.
            Administrators = RpAdmin(c => new AdministratorsWizard(c));
            Companies = RpAdmin(c => new CompanyAccessWizard(c));
            OwnerCheck = RpAdmin(c => new OwnerCheckWizard(c));
            // Goes through Writes.Command, not AdminCommand, and is withheld on a multi-session
            // host. ShowWriteAccess mirrors the same condition.
            WriteAccess = Context.Writes.Command(
                ct => RunAsync(new WriteAccessWizard(Context), ct), Context.Faults,
                () => !Context.State.Access.MultiSessionHost);
            MachineAutostart = RpAdmin(c => new MachineAutostartWizard(c));
            FolderRights = RpAdmin(c => new FolderRightsWizard(c));
            // Offered only while the agent names a lease holder.
            LeaseTakeover = RpAdmin(c => new LeaseTakeoverWizard(c),
                () => ShowLeaseTakeover);
            ApplyPendingRoot = Context.Writes.Command(
                ct => RunAsync(new ApplyPendingRootWizard(Context), ct), Context.Faults,
                () => ShowApplyPendingRoot);
            // Not built through Context.Writes. It is gated only by ShowBootstrap, the case where
            // the access policy itself is unusable or elevation would help.
            Bootstrap = new AsyncRelayCommand(
                ct => RunAsync(new AdminBootstrapWizard(Context), ct), Context.Faults,
                () => ShowBootstrap);
            // AskAdmin, ServiceHelp and RemoteApp have no can-execute gate. Their visibility comes
            // from the Show* properties alone.
            AskAdmin = new AsyncRelayCommand(
                ct => RunAsync(new AskAdminWizard(Context), ct), Context.Faults);
            ServiceHelp = new AsyncRelayCommand(
                ct => RunAsync(new ServiceUnreachableInfo(Context), ct), Context.Faults);
            // The audit dialog is admin-gated and loads its first page before it is shown.
            Audit = Context.Writes.AdminCommand(
                ct => ShowAsync(new AuthorizationAuditViewModel(Context), ct), Context.Faults);
            RemoteApp = new AsyncRelayCommand(
                ct => RunAsync(new RemoteAppInfo(Context), ct), Context.Faults);
            Context.State.PropertyChanged += OnStateChanged;
        }

        public AsyncRelayCommand Administrators { get; }

        public AsyncRelayCommand Companies { get; }

        public AsyncRelayCommand OwnerCheck { get; }

        public AsyncRelayCommand WriteAccess { get; }

        public AsyncRelayCommand MachineAutostart { get; }

        public AsyncRelayCommand FolderRights { get; }

        public AsyncRelayCommand LeaseTakeover { get; }

        public AsyncRelayCommand ApplyPendingRoot { get; }

        public AsyncRelayCommand Audit { get; }

        public AsyncRelayCommand RemoteApp { get; }

        public AsyncRelayCommand Bootstrap { get; }

        public AsyncRelayCommand AskAdmin { get; }

        public AsyncRelayCommand ServiceHelp { get; }

        /// <summary>
        /// Raised whenever the access, state, settings or status change
        /// (§108).
        /// </summary>
        public bool CanManage => Context.Writes.CanAdminister;

        /// <summary>
        /// Nothing here writes without administrator rights (§167.1.8), so
        /// the whole page needs to say that — but only once, and on the
        /// page that opens every wizard (§171.2.5).
        /// </summary>
        public bool ShowAskAdmin => !Context.Writes.CanAdminister;

        /// <summary>
        /// ShowRemoteApp and ShowWriteAccess are exact complements on the same flag.
        /// </summary>
        public bool ShowRemoteApp => Context.State.Access.MultiSessionHost;

        public bool ShowWriteAccess => !Context.State.Access.MultiSessionHost;

        public bool ShowBootstrap
        {
            get
            {
                TrayAccess? access = Context.State.Access;
                // With no access snapshot yet this is false. Example: ElevationWouldHelp false and
                // PolicyUsable false gives true.
                return access is not null
                    && (access.ElevationWouldHelp || !access.PolicyUsable);
            }
        }

        /// <summary>
        /// Shown only while the agent names a lease holder (§171.2).
        /// </summary>
        public bool ShowLeaseTakeover => Context.State.State?.RootOwner is not null;

        /// <summary>
        /// False while there are no settings at all.
        /// </summary>
        public bool ShowApplyPendingRoot => Context.State.Settings is not null
            && Context.State.Settings.PendingRoot is not null;

        /// <summary>
        /// The guide is a wizard step: shown while the agent does not
        /// answer (§171.2.4).
        /// </summary>
        public bool ShowServiceHelp =>
            Context.State.Status == ServiceStatusKind.Unreachable;

        public InfoBarItem? Notice
        {
            get
            {
                // An unusable policy is the only case that raises an info bar. Otherwise Notice is
                // null.
                if (!Context.State.Access.PolicyUsable)
                    return new(StatusTone.Error,
                        UiStrings.Wizards.Get("Access_Unusable_Title", Context.Culture),
                        UiStrings.Wizards.Get("Access_Unusable_Text", Context.Culture));
                return null;
            }
        }

        /// <summary>
        /// `when` is passed through to AdminCommand as the extra gate. Leaving it out passes null.
        /// </summary>
        private AsyncRelayCommand RpAdmin(
            Func<ShellContext, GuidedWizard> create, Func<bool>? when = null)
            => Context.Writes.AdminCommand(ct => RunAsync(create(Context), ct), Context.Faults, when);

        /// <summary>
        /// One codepath per admin inspection/repair wizard, begun here.
        /// </summary>
        /// <param name="wizard">The wizard to run; its own gate decides
        /// whether it starts.</param>
        /// <param name="cancellationToken">Ends the run.</param>
        /// <returns>Completes when the wizard has.</returns>
        internal static Task RunAsync(GuidedWizard wizard, CancellationToken cancellationToken) =>
            wizard.RunAsync(cancellationToken);

        private async Task ShowAsync(AuthorizationAuditViewModel audit, CancellationToken cancellationToken)
        {
            // LoadAsync catches pipe failures into the dialog's Message, so the dialog still opens
            // and shows the error. Anything it does not catch escapes before the dialog appears.
            await audit.LoadAsync(cancellationToken).ConfigureAwait(true);
            await Context.Dialogs.ShowAsync(audit, cancellationToken).ConfigureAwait(true);
        }

        private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any of these four state properties can move a Show* flag. Only the four commands
            // whose gates read state are re-queried.
            if (e.PropertyName is nameof(ServiceStateSource.Access) or nameof(ServiceStateSource.State)
                or nameof(ServiceStateSource.Settings) or nameof(ServiceStateSource.Status))
            {
                OnPropertyChanged(nameof(CanManage));
                OnPropertyChanged(nameof(ShowAskAdmin));
                OnPropertyChanged(nameof(ShowWriteAccess));
                OnPropertyChanged(nameof(ShowBootstrap));
                OnPropertyChanged(nameof(ShowLeaseTakeover));
                OnPropertyChanged(nameof(ShowApplyPendingRoot));
                OnPropertyChanged(nameof(ShowServiceHelp));
                OnPropertyChanged(nameof(ShowRemoteApp));
                OnPropertyChanged(nameof(Notice));
                Bootstrap.NotifyCanExecuteChanged();
                LeaseTakeover.NotifyCanExecuteChanged();
                ApplyPendingRoot.NotifyCanExecuteChanged();
                WriteAccess.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// One row: the decision and its outcome (P16.10). <c>Tone</c> is the
    /// colour the row is painted with.
    /// </summary>
    public sealed record AuditLineViewModel(string Text, StatusTone Tone);
}
