using System.Linq;

namespace Lanmedor.Tray.Core.Wizard;

/// <summary>The identity verification gate.</summary>
public static class IdentityRule
{
    /// <summary>The gate. Without an identity there is nothing to refuse. The typed
    /// DIC must equal the identity's DIC, and every routing participant id must be
    /// among the identity's participant ids.</summary>
    public static string? Validate(KeyIdentity? identity, string typedDic, IEnumerable<string> routingParticipantIds)
    {
        ArgumentNullException.ThrowIfNull(typedDic);
        ArgumentNullException.ThrowIfNull(routingParticipantIds);
        if (identity is null)
        {
            return null;
        }
        if (!string.Equals(identity.Dic, typedDic, StringComparison.Ordinal))
        {
            return "wizard_identity_dic_mismatch";
        }
        foreach (string participantId in routingParticipantIds)
        {
            if (!identity.ParticipantIds.Contains(participantId, StringComparer.Ordinal))
            {
                return "wizard_identity_routing_id_unrecognized";
            }
        }
        return null;
    }
}
