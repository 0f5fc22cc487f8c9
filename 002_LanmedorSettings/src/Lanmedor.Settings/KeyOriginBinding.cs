using System.Globalization;
using Lanmedor.Core;

namespace Lanmedor.Settings;

/// <summary>
/// Client-side origin provenance ADR-0168. A missing origin means unset and
/// exposes no key even when bytes exist; no host persistence can construct a bound result.
/// </summary>
public sealed record KeyBinding(
    KeyBindingState State,
    SecretString? Key)
{
    public bool IsSuspended => State is KeyBindingState.Unbound
        or KeyBindingState.OriginMismatch;
}

/// <summary>
/// Seals and opens the current exact, case-normalized URL plus component separator.
/// </summary>
public static class KeyOriginBinding
{
    private const char Separator = '\u001F';
    private const string Prefix = "rp-key-origin.v1\u001F";
    public const string MismatchCode = "key_origin_mismatch";

    public static string? OriginOf(string? baseUrl)
    {
        if (baseUrl is null
            || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || uri.IdnHost.Length == 0)
        {
            return null;
        }
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{uri.Scheme}://{uri.IdnHost.ToLowerInvariant()}:{uri.Port}");
    }

    public static SecretString Seal(string origin, SecretString key)
    {
        ArgumentException.ThrowIfNullOrEmpty(origin);
        ArgumentNullException.ThrowIfNull(key);
        if (origin.Contains(Separator, StringComparison.Ordinal))
        {
            throw new ArgumentException("An origin never contains the separator.", nameof(origin));
        }
        return new SecretString(Prefix + origin + Separator + key.Reveal());
    }

    /// <summary>True for a well-formed tag; false means legacy/unset/corrupt (not bound).</summary>
    public static bool TryOpen(SecretString stored, out string origin, out SecretString key)
    {
        ArgumentNullException.ThrowIfNull(stored);
        origin = string.Empty;
        key = null!;
        var raw = stored.Reveal();
        if (!raw.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        var separator = raw.IndexOf(Separator, Prefix.Length);
        if (separator <= Prefix.Length || separator == raw.Length - 1)
        {
            return false;
        }
        origin = raw[Prefix.Length..separator];
        key = new SecretString(raw[(separator + 1)..]);
        return true;
    }
}
