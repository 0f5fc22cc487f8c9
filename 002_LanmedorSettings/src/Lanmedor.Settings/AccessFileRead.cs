namespace Lanmedor.Settings;

/// <summary>
/// One settled read of the policy file. <c>Bytes</c> are the raw file bytes and
/// <c>Snapshot</c> is the classification of those same bytes, so a caller holding the
/// bytes never re-reads the file. <c>Exists</c> without usable <c>Bytes</c> covers an
/// unreadable file (a directory at the path, an access denial), which never reads as
/// "policy absent".
/// </summary>
public sealed record AccessFileRead(bool Exists, byte[]? Bytes, AccessPolicySnapshot Snapshot)
{
    /// <summary>
    /// An invalid snapshot is not usable even when the bytes were read.
    /// </summary>
    public bool Usable => Exists && Bytes is not null && !Snapshot.IsInvalid;

    /// <summary>
    /// The external precondition (D20): the 64-hex SHA-256 of the exact raw file bytes.
    /// A file that exists but cannot yield bytes, or is invalid, is <c>"unusable"</c>, which
    /// matches no fingerprint, so an apply against it can never be admitted.
    /// </summary>
    public string Fingerprint => !Exists ? AbsentFingerprint : Bytes is null || Snapshot.IsInvalid ? UnusableFingerprint : AccessFingerprint.Of(Bytes);

    /// <summary>
    /// Neither marker is 64 hex characters, so neither can equal a real digest.
    /// </summary>
    public const string AbsentFingerprint = "absent";
    public const string UnusableFingerprint = "unusable";
}
