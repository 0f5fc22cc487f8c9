/*
 * Reads and writes the settings file in the configuration directory. Every payload passes two
 * gates: a JSON schema check on the raw UTF-8 bytes, then the rule checks of SettingsValidator on
 * the typed object. LoadAsync reads at most MaxBytes and hands the bytes to Parse. SaveAsync
 * serializes the settings and runs EnsureValid before touching disk, then writes the temp file and
 * moves it over the committed one. Size, schema, deserialization and rule failures all surface as
 * SettingsInvalidException, so callers handle one exception type.
 */
using System.Text.Json;
using Lanmedor.Contracts.Settings;
using Lanmedor.Core;

namespace Lanmedor.Settings;

/// <summary>The one writer of <c>settings.json</c> — every write is schema-validated, then semantically
/// validated, then written through <see cref="IRpFileSystem" /> to the configuration directory.</summary>
public sealed class SettingsStore
{
    public SettingsStore(IRpFileSystem fileSystem, string configDirectory, SettingsValidationOptions options)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentException.ThrowIfNullOrEmpty(configDirectory);
        ArgumentNullException.ThrowIfNull(options);

        _fileSystem = fileSystem;
        _configDirectory = configDirectory;
        _options = options;

        // Both paths are fixed at construction from the directory and the two file-name constants,
        // so the temp file always sits beside the target it is moved onto.
        SettingsPath = Path.Join(configDirectory, FileName);
        TempPath = Path.Join(configDirectory, TempFileName);
    }

    public const string FileName = "settings.json";
    public const string TempFileName = "settings.json.tmp";
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, passed by LoadAsync as the read cap.
    /// </summary>
    public const long MaxBytes = 1024 * 1024;

    public string SettingsPath { get; }

    public string TempPath { get; }

    public SettingsValidationOptions Options => _options;

    /// <summary>Load and validate the committed file, if present. Returns null when there is no file.</summary>
    public async Task<RpSettingsV1?> LoadAsync(CancellationToken cancellationToken)
    {
        // A missing file is not an error, so callers get null rather than an exception.
        if (!_fileSystem.FileExists(SettingsPath))
        {
            return null;
        }

        byte[] bytes;
        try
        {
            bytes = await _fileSystem.ReadAllBytesAsync(SettingsPath, MaxBytes, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (FileTooLargeException ex)
        {
            throw new SettingsInvalidException("settings.json exceeds the size cap.", ex);
        }

        return Parse(bytes, _options);
    }

    /// <summary>Serialize → validate → write to <c>settings.json.tmp</c> → replace.</summary>
    public async Task SaveAsync(RpSettingsV1 settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var bytes = SettingsJson.Serialize(settings);
        // Validation runs before the directory is created or anything is written, so settings that
        // fail the schema or the rules never reach disk.
        EnsureValid(bytes, settings, _options);

        _fileSystem.CreateDirectory(_configDirectory);
        // Writing the temp file first means settings.json is replaced only after the complete new
        // content has been written, and a failure here leaves the committed file as it was.
        await _fileSystem.WriteDurableAsync(TempPath, bytes, cancellationToken).ConfigureAwait(false);
        _fileSystem.Move(TempPath, SettingsPath, overwrite: true);
    }

    /// <summary>SCHEMA first, THEN deserialize, THEN semantic checks.</summary>
    public static RpSettingsV1 Parse(ReadOnlySpan<byte> utf8Json, SettingsValidationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        CheckSchema(utf8Json);

        RpSettingsV1 settings;
        try
        {
            settings = SettingsJson.Deserialize(utf8Json);
        }
        catch (JsonException ex)
        {
            throw new SettingsInvalidException("settings.json does not deserialize.", ex);
        }

        CheckRules(settings, options);

        return settings;
    }

    internal static void EnsureValid(
        ReadOnlySpan<byte> bytes,
        RpSettingsV1 settings,
        SettingsValidationOptions options)
    {
        // Unlike Parse this does not deserialize. The schema is checked on the bytes SaveAsync
        // just produced, and the rules on the object those bytes came from.
        CheckSchema(bytes);
        CheckRules(settings, options);
    }

    private static void CheckSchema(ReadOnlySpan<byte> bytes)
    {
        var result = SettingsSchema.Validate(bytes);
        if (!result.IsValid)
        {
            throw new SettingsInvalidException(
                new[]
                {
                    new SettingsError(
                        SettingsErrorCodes.SchemaInvalid,
                        result.FailedLocation ?? result.FailedKeyword ?? string.Empty),
                });
        }
    }

    private static void CheckRules(RpSettingsV1 settings, SettingsValidationOptions options)
    {
        var errors = SettingsValidator.Validate(settings, options);
        if (errors.Count > 0)
        {
            throw new SettingsInvalidException(errors);
        }
    }

    private readonly IRpFileSystem _fileSystem;
    private readonly string _configDirectory;
    private readonly SettingsValidationOptions _options;
}
