namespace Lanmedor.Engine;

/// <summary>
/// Names the resident per-company credential file. The companyId reaches the
/// name only through the FileContract folder key
/// (<see cref="Lanmedor.FileContract.QuarantineStore.FolderKey"/>), so a company with a
/// path-hostile name can never escape the folder. Pure name BUILDER: no IO.
/// </summary>
public static class SecretFileNames
{
    /// <summary>The credential file extension.</summary>
    public const string Extension = ".key";

    /// <summary>Per-company credential file name.</summary>
    public static string For(string companyId)
    {
        ArgumentException.ThrowIfNullOrEmpty(companyId);
        return Lanmedor.FileContract.QuarantineStore.FolderKey(companyId) + Extension;
    }
}
