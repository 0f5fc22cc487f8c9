using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Lanmedor.Tray.Core.Shell;

/// <summary>
/// What build this is, as far as the operator is concerned.
/// </summary>
/// <remarks>
/// <para>
/// Two facts and nothing more: the version and the release channel the build
/// belongs to. Both are derived at runtime from values stamped on the assembly
/// at build time, never hard-coded here.
/// </para>
/// <para>
/// The channel is carried as an <see cref="AssemblyMetadataAttribute"/> rather
/// than inferred from the version number.
/// </para>
/// </remarks>
public sealed record BuildInfo(string Version, string Channel)
{
    /// <summary>
    /// The <see cref="AssemblyMetadataAttribute.Key"/> under which the release
    /// channel is stamped.
    /// </summary>
    public const string ChannelMetadataKey = "RpUpdateChannel";

    /// <summary>A build identity, derived from the running assembly.</summary>
    public static BuildInfo From(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var version = assembly.GetName().Version;
        // The key match is ordinal and so case-sensitive. If several attributes carry the key,
        // only the first one returned is used.
        string? channel = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(static attribute => string.Equals(
                attribute.Key, ChannelMetadataKey, StringComparison.Ordinal))?.Value;

        // All trimming and defaulting happens in Create.
        return Create(version, channel);
    }

    /// <summary>
    /// Builds a display identity from the parts the shell actually uses.
    /// </summary>
    /// <remarks>
    /// A missing version shows as "0.0.0"; a missing or blank channel yields
    /// <c>null</c>, and a present one is trimmed.
    /// </remarks>
    public static BuildInfo Create(Version? version, string? channel)
    {
        var stamped = version is null
            ? "0.0.0"
            : string.Create(CultureInfo.InvariantCulture,
                $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}");

        return new BuildInfo(stamped, string.IsNullOrWhiteSpace(channel) ? null : channel.Trim());
    }
}
