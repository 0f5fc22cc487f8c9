using System.Security.Cryptography;

namespace Lanmedor.Service.Windows.Security;

/// <summary>
/// The secret store's DPAPI entropy: random bytes kept in one file under the data root's
/// configuration folder, which only LocalSystem and the Administrators can read. Created on
/// first use; read once and kept.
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

    private readonly object _gate = new();
    private byte[]? _value;

    public EntropyFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!System.IO.Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("The entropy file path must be fully qualified.", nameof(path));
        }

        Path = path;
    }

    /// <summary>The file's full path.</summary>
    public string Path { get; }

    /// <summary>The entropy, created on first use.</summary>
    /// <exception cref="InvalidOperationException">The file is not an entropy file (<see cref="InvalidCode"/>).</exception>
    public byte[] Read()
    {
        lock (_gate)
        {
            _value ??= LoadOrCreate();
            return (byte[])_value.Clone();
        }
    }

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
    /// Written whole under a temporary name and then moved in place without overwriting, so a
    /// crash never leaves a short file and a concurrent creator's value is the one kept.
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

        try
        {
            File.Move(temporary, Path, overwrite: false);
        }
        catch (IOException) when (File.Exists(Path))
        {
            File.Delete(temporary);
        }
    }
}
