using System.Security.Cryptography;

namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// The secret store's DPAPI entropy: random bytes kept in one file under the data root's
/// configuration folder, which only LocalSystem and the Administrators can read. Loaded, or
/// created, when the class is built at start, and kept.
/// </summary>
/// <remarks>
/// A file of any other length is refused with <see cref="InvalidCode"/>, a permanent start
/// refusal: every stored key was protected under the lost value, and a fresh value would only
/// hide that they can no longer be read.
/// </remarks>
public sealed class EntropyFile
{
    /// <summary>The start-refusal code for an entropy file that is not one.</summary>
    public const string InvalidCode = "entropy_invalid";

    /// <summary>The entropy's length in bytes.</summary>
    public const int Length = 32;

    private readonly byte[] _value;

    /// <exception cref="InvalidOperationException">The file is not an entropy file (<see cref="InvalidCode"/>).</exception>
    public EntropyFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
        _value = LoadOrCreate();
    }

    /// <summary>The file's path.</summary>
    private string Path { get; }

    /// <summary>The entropy.</summary>
    public byte[] Read() => (byte[])_value.Clone();

    private byte[] LoadOrCreate()
    {
        if (!File.Exists(Path))
        {
            Create();
        }

        var bytes = File.ReadAllBytes(Path);
        return bytes.Length == Length ? bytes : throw new InvalidOperationException(InvalidCode);
    }

    /// <summary>
    /// Written whole under a temporary name and then moved in place, so a crash never leaves a
    /// short file.
    /// </summary>
    private void Create()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var temporary = Path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(RandomNumberGenerator.GetBytes(Length));
            stream.Flush(flushToDisk: true);
        }

        File.Move(temporary, Path);
    }
}
