using Lanmedor.Core.Domain;

namespace Lanmedor.Core.Routing;

/// <summary>Chooses a receiver's participant identifier when the request names none: the
/// single served identifier under the source's <c>0245:</c> scheme with the request's
/// <c>value</c> part. A choice never crosses a supplier's boundary — the identifiers offered
/// are the source supplier's own, and an exchange under a foreign supplier's identifier is
/// refused, a requests-section guarantee of the same group
/// as this rule.</summary>
public static class ParticipantDefault
{
    /// <summary>The identifier scheme used in receiver routing: the supplier's DIC with
    /// this prefix names a receiver.</summary>
    public const string SkDicScheme = "0245:";

    /// <summary>A participant identifier for a request that names none: the single served
    /// identifier whose value part equals <paramref name="dic"/> under the source's own
    /// scheme, else the single served <c>0245:</c> identifier; null when nothing chooses.</summary>
    public static string? Choose(
        IReadOnlyList<string> servedIds,
        string dic)
    {
        // An empty or null list, or an empty dic, chooses nothing rather than guessing.
        if (servedIds is not { Count: > 0 } || string.IsNullOrEmpty(dic))
        {
            return null;
        }

        // Example: dic "12345" gives "0245:12345", which wins first when it is served exactly,
        // compared ordinally.
        var skDic = SkDicScheme + dic;
        if (servedIds.Contains(skDic, StringComparer.Ordinal))
        {
            return skDic;
        }

        // Next comes the first served id whose value part equals dic, under any scheme, so list
        // order decides when several match. Last comes the sole distinct 0245: id, whatever its
        // value.
        return servedIds.FirstOrDefault(id => ValueEquals(id, dic))
               ?? SingleOrNull(servedIds, id => id is not null && id.StartsWith(SkDicScheme, StringComparison.Ordinal));
    }

    /// <summary>The one distinct identifier in <paramref name="ids"/> that satisfies
    /// <paramref name="match"/>; null when none or several do.</summary>
    private static string? SingleOrNull(IReadOnlyList<string> ids, Func<string, bool> match)
    {
        // Two are enough to tell one from several. Distinct makes a repeated id count once, so
        // ["0245:1", "0245:1"] still yields "0245:1".
        var found = ids.Where(match).Distinct(StringComparer.Ordinal).Take(2).ToList();
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>Whether the part of <paramref name="id"/> after its first colon equals
    /// <paramref name="dic"/>, compared as byte sequences — not culture-aware, not
    /// case-folded: a registry identifier's value part is octets as served, and folding or
    /// collating it would decide the choice by anything but identity.</summary>
    private static bool ValueEquals(string id, string dic)
    {
        // A null id gives -1. The check colon > 0 also rejects an empty scheme part such as
        // ":12345".
        var colon = id?.IndexOf(':', StringComparison.Ordinal) ?? -1;
        return colon > 0 && id.AsSpan(colon + 1).SequenceEqual(dic);
    }
}
