using System.Collections.Generic;

namespace Lanmedor.Settings;

/// <summary>
/// Propose/Confirm 共通の構造的拒絶コード (grep.md §1469 / §1014-1021)。
/// Surface 層で意味(日英メッセージ、stage informational)に翻訳される。
/// 文字リテラルを <c>SettingsManager</c> に散在させず、この定数で管理する。
/// </summary>
public static class ChangeRefusalCodes
{
    /// <summary><c>SettingsChangeProposal.Actions</c> が空。</summary>
    public const string Empty = "change_empty";
    /// <summary>Propose 時の SettingsVersion が現行と食い違う (proposal_stale の前身)。</summary>
    public const string Stale = "change_stale";
    /// <summary>Confirm 時に照合する proposal が無い (id 不一致)。§644-651。</summary>
    public const string Unknown = "change_unknown";
    /// <summary>ChangeId が使用済み (Applied/Refused 済み)。§644-651。</summary>
    public const string AlreadyUsed = "change_already_used";
    /// <summary>managed 導出前状態で proposal が期限切れ。§644-651。</summary>
    public const string Expired = "change_expired";
    /// <summary>Confirm_Stable: Propose 時に digest した SettingsVersion / ProjectManagedState と Confirm 時点の照合ハッシュが一致しない (§648-649)。</summary>
    public const string HashMismatch = "change_hash_mismatch";
    /// <summary>contract 静的検証に失敗 (proposed の Validate() が false)。</summary>
    public const string SettingsInvalid = "settings_invalid";
    /// <summary>§321-327: running 中に root.Additional を挟む変更を入れようとした。</summary>
    public const string RootChangeWhileRunning = "root_change_while_running";
    /// <summary>§1032: UpsertCompanyKey / RevokeKey が未登録の company_short を指した。</summary>
    public const string KeyCompanyUnknown = "key_company_unknown";
    /// <summary>§1033: 同一 company_short の重複 Upsert/Revoke。</summary>
    public const string KeyChangeDuplicate = "key_change_duplicate";
    /// <summary>§621: UpsertCompanyKey で WriteSecret が失敗し Key.Server が未設定のまま Confirm 呼び出し。</summary>
    public const string KeyServerUnset = "key_server_unset";
    /// <summary>§1025-1027, §225: Propose / Confirm 時の callerLease.SessionId がこの SettingsManager の SessionId と食い違う。</summary>
    public const string ProposerMismatch = "change_proposer_mismatch";
    /// <summary>§382-385, §516-519: 未 Confirm(期限切れ猶予内)の proposal 数が上限に到達。</summary>
    public const string CapacityReached = "change_capacity_reached";
    /// <summary>§428-434: 生成 AI の §428 許可動作(ChatCompletions/reroll)が <c>companies</c> に未登録の <c>companyShort</c> を指した Propose。指名は Confirm 済み一次点で検証される。</summary>
    public const string CompanyUnknown = "change_company_unknown";
    /// <summary>§428-434: 一次点が非有効済みのときに Propose された §428 許可動作(`RetryAttempts=0` または ON→OFF の McpPorts remove)。</summary>
    public const string ActionUnavailable = "change_action_unavailable";
    /// <summary>§428-434: bearer 無し(公開)呼び出しで <c>companies</c>・<c>HelloUsage</c> が非省略で Propose された。</summary>
    public const string CompanyDicAdminOnly = "company_dic_admin_only";

    /// <summary>config provider へ返す `SetSettings.error` 専用値 (§1031-1033)。</summary>
    public static IReadOnlyList<string> All { get; } =
        [
            Empty, Stale, Unknown, AlreadyUsed, Expired, HashMismatch, SettingsInvalid,
            RootChangeWhileRunning, KeyCompanyUnknown, KeyChangeDuplicate, KeyServerUnset,
            ProposerMismatch, CapacityReached, CompanyUnknown, ActionUnavailable,
            CompanyDicAdminOnly,
        ];
}
