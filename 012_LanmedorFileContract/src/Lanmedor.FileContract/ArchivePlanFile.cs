using System.Text.Json;
using Lanmedor.Core;
using Lanmedor.Core.Naming;

namespace Lanmedor.FileContract;

/// <summary>
/// Keeps an <see cref="ArchivePlan"/> on disk from before its first move until its last, so a run
/// that stops part-way finishes the same move rather than planning a new one. A plan is kept inside
/// its claim folder (<see cref="FileName"/>) and as <c>&lt;claimId&gt;.json</c> under
/// <see cref="DirectoryOf"/>; it records the folder and the names, and the branch and directories are
/// worked out again from the claim, so nothing on disk can aim a move elsewhere.
/// </summary>
public static class ArchivePlanFile
{
    /// <summary>The plan's name inside its claim folder.</summary>
    public const string FileName = "rp-archive-plan.json";

    /// <summary>The sidecar claims carried before plans were kept: it names no names, so it cannot
    /// finish a move.</summary>
    public const string LegacyFileName = "rp-archive.json";

    private const string SchemaVersion = "1.0";
    private const long MaxBytes = 64 * 1024;

    /// <summary>The data-root folder of the shared plan copies.</summary>
    public static string DirectoryOf(FileContractLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return FileNaming.JoinUnderRoot(layout.DataRoot, "archive-plans");
    }

    /// <summary>Writes the plan, in the claim folder and in <see cref="DirectoryOf"/>.</summary>
    public static async Task WriteAsync(
        IRpFileSystem fs, FileContractLayout layout, ClaimedItem item, ArchivePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(plan);

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("schemaVersion", SchemaVersion);
            writer.WriteString("folder", plan.Folder.ToString());
            writer.WriteString("manifestFileName", item.ManifestFileName);
            writer.WriteString("xmlFileName", item.XmlFileName);
            writer.WriteString("manifestTargetName", plan.ManifestTargetName);
            writer.WriteString("xmlTargetName", plan.XmlTargetName);
            writer.WriteString("statusBaseName", plan.StatusBaseName);
            writer.WriteEndObject();
        }

        var content = buffer.ToArray();
        await AtomicFile.WriteAsync(fs, FileNaming.JoinUnderRoot(item.ClaimDirectory, FileName), content,
            overwrite: true, cancellationToken).ConfigureAwait(false);
        fs.CreateDirectory(DirectoryOf(layout));
        await AtomicFile.WriteAsync(fs, SharedPath(layout, item.ClaimId), content, overwrite: true, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The claim and plan a stopped archive left, or <see langword="null"/> when there is none.
    /// </summary>
    /// <param name="xmlFileName">The XML name the caller knows the claim by, if any.</param>
    /// <param name="folder">The folder the caller is archiving into, if it has decided one.</param>
    /// <exception cref="ArchivePlanRefusedException">The plan cannot be read, or aims at another folder
    /// or XML than the caller's.</exception>
    public static async Task<(ClaimedItem, ArchivePlan)?> ReadAsync(
        IRpFileSystem fs, FileContractLayout layout, string claimId, ErpBranch branch, string claimDirectory,
        string? xmlFileName, MasterFolder? folder, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fs);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(branch);

        var inClaim = FileNaming.JoinUnderRoot(claimDirectory, FileName);
        var path = fs.FileExists(inClaim) ? inClaim : SharedPath(layout, claimId);
        if (!fs.FileExists(path))
            return null;

        ClaimedItem item;
        ArchivePlan plan;
        try
        {
            using var json = JsonDocument.Parse(await fs.ReadAllBytesAsync(path, MaxBytes, cancellationToken).ConfigureAwait(false));
            var root = json.RootElement;
            if (root.GetProperty("schemaVersion").GetString() != SchemaVersion
                || !Enum.TryParse<MasterFolder>(root.GetProperty("folder").GetString(), out var planned))
                throw new ArchivePlanRefusedException("The archive plan is not one this version reads.");

            item = new ClaimedItem(claimId, branch, claimDirectory,
                root.GetProperty("manifestFileName").GetString(), root.GetProperty("xmlFileName").GetString());
            plan = new ArchivePlan(planned, branch, layout.BranchDirectory(planned, branch),
                root.GetProperty("xmlTargetName").GetString(), root.GetProperty("manifestTargetName").GetString(),
                root.GetProperty("statusBaseName").GetString() ?? string.Empty);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException
                                              or ArgumentException or FileTooLargeException)
        {
            throw new ArchivePlanRefusedException("The archive plan cannot be read.", exception);
        }

        if ((folder is { } wanted && wanted != plan.Folder)
            || (xmlFileName is not null && item.XmlFileName is not null
                && !string.Equals(xmlFileName, item.XmlFileName, StringComparison.Ordinal)))
            throw new ArchivePlanRefusedException("The archive plan belongs to another move.");

        return (item, plan);
    }

    /// <summary>Removes both copies of a finished plan, then the claim folder when it is empty.</summary>
    public static void Remove(IRpFileSystem fs, FileContractLayout layout, string claimId, string claimDirectory)
    {
        ArgumentNullException.ThrowIfNull(fs);
        AtomicFile.TryDelete(fs, FileNaming.JoinUnderRoot(claimDirectory, FileName));
        AtomicFile.TryDelete(fs, SharedPath(layout, claimId));
        AtomicFile.TryDeleteEmptyDirectory(fs, claimDirectory);
    }

    /// <summary>Whether the claim folder holds the sidecar of an earlier version.</summary>
    public static bool HasLegacy(IRpFileSystem fs, string claimDirectory)
    {
        ArgumentNullException.ThrowIfNull(fs);
        return fs.FileExists(FileNaming.JoinUnderRoot(claimDirectory, LegacyFileName));
    }

    /// <summary>Deletes the sidecar of an earlier version.</summary>
    public static void DiscardLegacy(IRpFileSystem fs, string claimDirectory) =>
        AtomicFile.TryDelete(fs, FileNaming.JoinUnderRoot(claimDirectory, LegacyFileName));

    private static string SharedPath(FileContractLayout layout, string claimId) =>
        FileNaming.JoinUnderRoot(DirectoryOf(layout), FileNaming.SanitizeComponent(claimId) + ".json");
}
