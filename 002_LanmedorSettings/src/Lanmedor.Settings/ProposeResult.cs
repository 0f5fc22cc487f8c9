using System;
using System.Collections.Generic;

namespace Lanmedor.Settings
{
    /// <summary>
    /// Propose時の応答契約。Surface層 <c>SurfaceOutcome</c> に翻訳される。
    /// - Refused = true: <see cref="RefusalCode"/> に §7.1 再掲の安定した拒絶コード (`change_empty`,
    ///   `change_stale`, `root_change_while_running` 等) をセットし、<see cref="Errors"/> は空。
    /// - Refused = false + Validation: <see cref="Errors"/> にある全件を feedback として surface へ返す。
    ///   <see cref="Proposal"/> は <see langword="null"/>。
    /// - Refused = false + MustProceed: <see cref="Proposal"/> に発行済み提案。<see cref="RefusalCode"/> は null。
    /// </summary>
    public sealed record ProposeResult(
        ChangeProposal? Proposal,
        string? RefusalCode,
        IReadOnlyList<SettingsError> Errors)
    {
        public bool IsAccepted => Proposal is not null;

        internal static ProposeResult Refused(string code, IReadOnlyList<SettingsError>? errors = null)
            => new(Proposal: null, RefusalCode: code, Errors: errors ?? Array.Empty<SettingsError>());
    }

    public sealed record ConfirmResult(long? SettingsVersion, string? RefusalCode = null)
    {
        public bool IsApplied => SettingsVersion is not null;

        internal static ConfirmResult Refused(string code)
            => new(SettingsVersion: null, RefusalCode: code);
    }

    /// <summary>
    /// <see cref="ISettingsLifecycle.RoutingChanged"/> が発火したときに購読者へ渡す通知 (§262-264)。
    /// 観測できるのは Confirm 成立後の最初の dispatch 境界から (grep.md より)。
    /// </summary>
    public sealed class RoutingChangedEventArgs : EventArgs
    {
        public RoutingChangedEventArgs(long settingsVersion, IReadOnlyList<Lanmedor.Core.Domain.RoutingTarget> routingTable)
        {
            SettingsVersion = settingsVersion;
            RoutingTable = routingTable;
        }

        public long SettingsVersion { get; }
        public IReadOnlyList<Lanmedor.Core.Domain.RoutingTarget> RoutingTable { get; }
    }

    /// <summary>
    /// <see cref="ISettingsLifecycle.SettingsApplied"/> のペイロード (§919, §977-992)。
    /// <b>RouteProfile / model の実体置換は subscriber 側の責務</b>であり、
    /// <see cref="ISettingsLifecycle"/> 自身は route モードプロファイルの開閉状態には触れない。
    /// </summary>
    public sealed class SettingsAppliedEventArgs : EventArgs
    {
        /// <param name="keyReplacedFor">value が新しい Key に置換された company (SecretsReader invalidate 対象)。</param>
        /// <param name="keyRemovedFor">keys dict から消えた company。</param>
        public SettingsAppliedEventArgs(
            Lanmedor.Contracts.Settings.RpSettingsV1 previous,
            Lanmedor.Contracts.Settings.RpSettingsV1 current,
            IReadOnlyList<string> keyReplacedFor,
            IReadOnlyList<string> keyRemovedFor)
        {
            Previous = previous;
            Current = current;
            KeyReplacedFor = keyReplacedFor;
            KeyRemovedFor = keyRemovedFor;
        }

        public Lanmedor.Contracts.Settings.RpSettingsV1 Previous { get; }
        public Lanmedor.Contracts.Settings.RpSettingsV1 Current { get; }
        public IReadOnlyList<string> KeyReplacedFor { get; }
        public IReadOnlyList<string> KeyRemovedFor { get; }
    }
}
