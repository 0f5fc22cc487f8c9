using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lanmedor.Service.Windows.Update;

// The publisher an update artifact must be signed by. The weak form names the signer, and optionally
// its issuer, by simple name. The strong forms pin the issuing certificate's public key, or a
// self-issued root's public key together with an identity EKU the signer has to carry.
public sealed record PublisherPin
{
    public const char Separator = '|';
    private const string OrganizationKey = "O=";
    private const string OrganizationIdentifierKey = "OI=";
    private const string IssuerKeyKey = "CA=";
    private const string IdentityEkuKey = "EKU=";
    private const string RootKeyKey = "ROOT=";

    private const string OrganizationOid = "2.5.4.10";
    private const string OrganizationIdentifierOid = "2.5.4.97";
    private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

    private const string IdentityEkuArc = "1.3.6.1.4.1.311.97.";
    // The generic identity EKU constrains nothing, so it is never accepted as the EKU a pin names.
    private const string GenericIdentityEku = "1.3.6.1.4.1.311.97.1.0";

    private PublisherPin()
    {
    }

    /// <summary>
    /// A strong pin always holds exactly one of the two key hashes; a weak pin holds neither.
    /// </summary>
    public bool IsStrong => IssuerKeySha256 is not null || RootKeySha256 is not null;
    public string? Subject { get; private init; }
    public string? Issuer { get; private init; }
    public string? Organization { get; private init; }
    public string? OrganizationIdentifier { get; private init; }
    // Lower-case SHA-256 over the issuing certificate's SubjectPublicKeyInfo.
    public string? IssuerKeySha256 { get; private init; }
    public string? IdentityEku { get; private init; }
    public string? RootKeySha256 { get; private init; }

    public static bool TryParse(string? text, [NotNullWhen(true)] out PublisherPin? pin)
    {
        pin = null;
        // A blank value, a stray empty field or a space-padded one reports "configured but invalid"
        // instead of silently falling back to the weaker pin a few lines below.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        var parts = text.Split(Separator);
        // Control characters are refused as well as empty and padded fields.
        if (parts.Any(p => p.Length == 0 || p.Trim().Length != p.Length || p.Any(char.IsControl)))
        {
            return false;
        }

        // One keyed field makes the whole value strong, so a plain name mixed with keys, as in
        // "Signer|CA=...", fails as an unknown key instead of becoming a weak pin.
        if (parts.Any(IsKeyed))
        {
            pin = ParseStrong(parts);
            return pin is not null;
        }
        // Weak form: subject[|issuer].
        if (parts.Length > 2)
        {
            return false;
        }
        // "A|B" yields Subject "A" and Issuer "B"; "A" alone leaves Issuer null, so any issuer
        // passes.
        pin = new PublisherPin { Subject = parts[0], Issuer = parts.Length == 2 ? parts[1] : null };
        return true;
    }

    public bool Matches(X509Certificate2 signer, X509Certificate2? issuer = null, X509Certificate2? root = null)
    {
        ArgumentNullException.ThrowIfNull(signer);
        if (!IsStrong)
        {
            if (!string.Equals(
                    signer.GetNameInfo(X509NameType.SimpleName, forIssuer: false), Subject, StringComparison.Ordinal))
            {
                return false;
            }
            return Issuer is null ||
                string.Equals(
                    signer.GetNameInfo(X509NameType.SimpleName, forIssuer: true), Issuer, StringComparison.Ordinal);
        }
        if (IdentityEku is not null)
        {
            // The anchor has to be self-issued.
            if (root is null || !root.SubjectName.RawData.AsSpan().SequenceEqual(root.IssuerName.RawData))
            {
                return false;
            }
            var usages = EnhancedKeyUsages(signer);
            // The leaf needs both the pinned identity EKU and code signing, and both come from its
            // single EKU extension.
            return string.Equals(KeyHash(root), RootKeySha256, StringComparison.Ordinal) &&
                usages.Contains(IdentityEku, StringComparer.Ordinal) &&
                usages.Contains(CodeSigningOid, StringComparer.Ordinal) &&
                SubjectMatches(signer);
        }
        // Requiring the signer's issuer name to equal the supplied issuer's subject ties the
        // pinned CA key to this leaf's named issuer; a certificate that merely carries that key
        // under another name never matches.
        if (issuer is null || !signer.IssuerName.RawData.AsSpan().SequenceEqual(issuer.SubjectName.RawData))
        {
            return false;
        }
        return string.Equals(KeyHash(issuer), IssuerKeySha256, StringComparison.Ordinal) && SubjectMatches(signer);
    }

    public override string ToString()
    {
        if (!IsStrong)
        {
            return Issuer is not null ? Subject + Separator + Issuer : Subject ?? string.Empty;
        }
        // Fields are written in a fixed O, OI, CA, EKU, ROOT order, and every value already passed
        // TryParse's checks, so the text parses back to an equal pin.
        return string.Join(
            Separator,
            new[]
            {
                OrganizationKey + Organization,
                OrganizationIdentifier is null ? null : OrganizationIdentifierKey + OrganizationIdentifier,
                IssuerKeySha256 is null ? null : IssuerKeyKey + IssuerKeySha256,
                IdentityEku is null ? null : IdentityEkuKey + IdentityEku,
                RootKeySha256 is null ? null : RootKeyKey + RootKeySha256,
            }.Where(p => p is not null));
    }

    private static bool IsKeyed(string part) =>
        part.StartsWith(OrganizationKey, StringComparison.Ordinal) ||
        part.StartsWith(OrganizationIdentifierKey, StringComparison.Ordinal) ||
        part.StartsWith(IssuerKeyKey, StringComparison.Ordinal) ||
        part.StartsWith(IdentityEkuKey, StringComparison.Ordinal) ||
        part.StartsWith(RootKeyKey, StringComparison.Ordinal);

    // Intermediate form names the leaf and its issuer: O=...|OI=...|CA=<sha256 of the CA's SPKI>.
    // Anchored form adds the identity EKU and the root instead:
    // O=...|OI=...|EKU=<identity EKU>|ROOT=<sha256 of the anchor's SPKI>. OI is optional in both.
    private static PublisherPin? ParseStrong(string[] parts)
    {
        string? organization = null, organizationIdentifier = null;
        string? issuerKey = null, identityEku = null, rootKey = null;
        foreach (var p in parts)
        {
            // No key is a prefix of another ("OI=" does not start with "O="), so the order of
            // these calls cannot change which slot a field fills.
            if (!Take(p, OrganizationKey, ref organization) &&
                !Take(p, OrganizationIdentifierKey, ref organizationIdentifier) &&
                !Take(p, IssuerKeyKey, ref issuerKey) &&
                !Take(p, IdentityEkuKey, ref identityEku) &&
                !Take(p, RootKeyKey, ref rootKey))
            {
                return null; // unknown key, or a second value for one already seen
            }
        }
        if (string.IsNullOrEmpty(organization))
        {
            return null;
        }
        if (issuerKey is not null)
        {
            // No anchored form may decorate this one: an EKU or a root would be silently inert.
            if (identityEku is not null || rootKey is not null || !IsKeyHash(issuerKey))
            {
                return null;
            }
            return new PublisherPin { Organization = organization, OrganizationIdentifier = organizationIdentifier, IssuerKeySha256 = issuerKey };
        }
        if (identityEku is null || rootKey is null || !IsIdentityEku(identityEku) || !IsKeyHash(rootKey))
        {
            return null; // the anchored form is the whole statement or nothing: no EKU-only weakening
        }
        return new PublisherPin { Organization = organization, OrganizationIdentifier = organizationIdentifier, IdentityEku = identityEku, RootKeySha256 = rootKey };
    }

    // Lower hex only: the value is compared for ordinal equality, so a verifier must always
    // serialize the same way the writer did.
    private static bool IsKeyHash(string value) =>
        value.Length == 64 && value.All(static c => char.IsAsciiHexDigitLower(c) || char.IsAsciiDigit(c));

    /// <summary>
    /// At least two numeric arcs must follow the prefix: "1.3.6.1.4.1.311.97.2.7" passes, while
    /// "1.3.6.1.4.1.311.97.5" and "1.3.6.1.4.1.311.97.2." fail.
    /// </summary>
    private static bool IsIdentityEku(string value) =>
        value.StartsWith(IdentityEkuArc, StringComparison.Ordinal)
        && !string.Equals(value, GenericIdentityEku, StringComparison.Ordinal)
        && value[IdentityEkuArc.Length..].Split('.') is { Length: >= 2 } parts
        && parts.All(static a => a.Length > 0 && a.All(char.IsAsciiDigit));

    /// <summary>
    /// The hash covers only the SubjectPublicKeyInfo, so a re-issued certificate with the same key
    /// still matches.
    /// </summary>
    private static string KeyHash(X509Certificate2 certificate) =>
        Convert.ToHexStringLower(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Organization is always non-empty in a strong pin, so a signer without exactly one O
    /// attribute never matches; a missing OI in the pin leaves the signer's OI unchecked.
    /// </summary>
    private bool SubjectMatches(X509Certificate2 signer) =>
        string.Equals(
            SingleValue(signer.SubjectName, OrganizationOid), Organization, StringComparison.Ordinal) &&
        (OrganizationIdentifier is null ||
         string.Equals(
             SingleValue(signer.SubjectName, OrganizationIdentifierOid), OrganizationIdentifier,
             StringComparison.Ordinal));

    private static string[] EnhancedKeyUsages(X509Certificate2 signer)
    {
        var eku = signer.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToArray();
        // Two EKU extensions would leave the verdict to whichever one a reader happens to surface
        // first, so anything but exactly one yields no usages.
        return eku.Length == 1
            ? eku[0].EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value ?? string.Empty).ToArray()
            : [];
    }

    private static bool Take(string part, string key, ref string? slot)
    {
        if (!part.StartsWith(key, StringComparison.Ordinal) || slot is not null)
        {
            return false;
        }
        var value = part[key.Length..];
        // This catches padding after the key, as in "O= Name", which the whole-field check in
        // TryParse does not see.
        if (value.Length == 0 || value.Trim().Length != value.Length)
        {
            return false;
        }
        slot = value;
        return true;
    }

    // A repeated attribute is rejected rather than matched against its first value.
    private static string? SingleValue(X500DistinguishedName name, string oid)
    {
        string? found = null;
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames())
        {
            // Multi-valued RDNs are skipped, so an O or OI that appears only inside one reads as
            // absent.
            if (rdn.HasMultipleElements || rdn.GetSingleElementType().Value != oid)
            {
                continue;
            }
            if (found is not null)
            {
                return null;
            }
            found = rdn.GetSingleElementValue();
        }
        return found;
    }
}
