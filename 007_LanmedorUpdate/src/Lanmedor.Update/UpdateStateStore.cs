using System.Text.Json;
using System.Text.Json.Serialization;
using Lanmedor.Core;

namespace Lanmedor.Update;

/// <summary>
/// Keeps <see cref="UpdateState"/> on disk, in the updater folder's <c>postpone.json</c>: the
/// data root's <c>updates</c> folder, beside the staging directory. A postpone, the postpone
/// count and the staged version survive a restart; the tray learns them from the state snapshot.
/// </summary>
public sealed class UpdateStateStore
{
    /// <summary>The state file's name in the updater folder.</summary>
    public const string FileName = "postpone.json";

    private const long MaxStateBytes = 64 * 1024;

    private readonly IRpFileSystem _fileSystem;

    /// <param name="fileSystem">The data root's file system.</param>
    /// <param name="stagingDirectory">The staging directory (<c>updates/staging</c>); the state file sits in its parent.</param>
    public UpdateStateStore(IRpFileSystem fileSystem, string stagingDirectory)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);
        string updatesDirectory = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(stagingDirectory)))
            ?? throw new ArgumentException("The staging directory has no parent folder.", nameof(stagingDirectory));
        FilePath = Path.Join(updatesDirectory, FileName);
    }

    /// <summary>Where the state is kept.</summary>
    public string FilePath { get; }

    /// <summary>
    /// The kept state; <see cref="UpdateState.Empty"/> when there is none. A damaged record reads as
    /// none: nothing is installed from it, and the next check stages again.
    /// </summary>
    public async Task<UpdateState> LoadAsync(CancellationToken cancellationToken)
    {
        if (!_fileSystem.FileExists(FilePath))
        {
            return UpdateState.Empty;
        }

        try
        {
            byte[] bytes = await _fileSystem.ReadAllBytesAsync(FilePath, MaxStateBytes, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize(bytes, UpdateStateJsonContext.Default.UpdateState) ?? UpdateState.Empty;
        }
        catch (Exception exception) when (exception is JsonException or FileTooLargeException)
        {
            return UpdateState.Empty;
        }
    }

    /// <summary>Writes the state durably, then renames it into place: a crash leaves the old record or the new one.</summary>
    public async Task SaveAsync(UpdateState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        _fileSystem.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(state, UpdateStateJsonContext.Default.UpdateState);
        await Lanmedor.FileContract.AtomicFile.WriteAsync(_fileSystem, FilePath, bytes, overwrite: true, cancellationToken)
            .ConfigureAwait(false);
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(UpdateState))]
internal sealed partial class UpdateStateJsonContext : JsonSerializerContext;
