using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lanmedor.Contracts.Frame;
using Lanmedor.Engine;
using Lanmedor.Service.Windows.Update;
using Lanmedor.Update.Trust;

namespace Lanmedor.Service.Windows;

/// <summary>
/// Build inputs stamped into the service assembly as <em>assembly metadata
/// attributes</em>.
///
/// <para>All of them are optional. An empty value falls back to the defaults
/// built into this type, which is what keeps a developer build runnable with
/// no stamped values at all.</para>
/// </summary>
public sealed record ServiceBuildConfig
{
    /// <summary>Publicly-known code for a non-HTTPS configured source URL.</summary>
    public const string UrlNotHttpsCode = "build_url_not_https";

    /// <summary>Publicly-known code for a malformed publisher or manifest key pin.</summary>
    public const string PinInvalidCode = "build_pin_invalid";

    /// <summary>Channel name that requires a strong Authenticode pin.</summary>
    public const string StableChannel = "stable";

    /// <summary>The default server URL the running build was stamped with, or null.</summary>
    public string? DefaultServerUrl { get; init; }

    /// <summary>The default portal URL the running build was stamped with, or null.</summary>
    public string? DefaultPortalUrl { get; init; }

    /// <summary>
    /// The Authenticode thumbprint(s) stamped in, or empty for a
    /// development build with none.
    /// </summary>
    public string? PinnedPublisher { get; init; } = string.Empty;

    /// <summary>
    /// The update channel named at build time. Defaults to
    /// <see cref="StableChannel"/>; every other value is taken at face value
    /// and DOES allow a weak pin.
    /// </summary>
    public string UpdateChannel { get; init; } = StableChannel;

    /// <summary>The release manifest key pin stamped in, or empty when none was.</summary>
    public string ManifestKeyPin { get; init; } = string.Empty;

    /// <summary>Whether updates are enabled by default, parsed from the stamped value.</summary>
    public bool UpdateEnabledDefault { get; init; }

    /// <summary>
    /// The version of this build as a plain <c>MAJOR.MINOR.PATCH</c> string.
    /// </summary>
    public required string ProductVersion { get; init; }

    /// <summary>
    /// Reads every build input stamped into this exact assembly. Never throws
    /// for a missing attribute, which is what keeps a developer build starting
    /// up unconfigured.
    /// </summary>
    public static ServiceBuildConfig FromAssembly(System.Reflection.Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        Dictionary<string, string> metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .GroupBy(a => a.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.Ordinal);

        Version assemblyVersion = assembly.GetName().Version ?? new Version(0, 0, 0);

        return Create(
            metadata.GetValueOrDefault("RpDefaultServerUrl"),
            metadata.GetValueOrDefault("RpDefaultPortalUrl"),
            metadata.GetValueOrDefault("RpPinnedPublisher"),
            metadata.GetValueOrDefault("RpUpdateChannel"),
            $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{Math.Max(0, assemblyVersion.Build)}",
            metadata.GetValueOrDefault("RpManifestKeyPin"),
            metadata.GetValueOrDefault("RpUpdateEnabledDefault"));
    }

    /// <summary>
    /// Validates raw strings the same way <see cref="FromAssembly"/> does.
    /// There is no default <paramref name="updateChannel"/>: passing null is
    /// treated as <see cref="StableChannel"/>, the strictest of the allowed
    /// channels.
    /// </summary>
    public static ServiceBuildConfig Create(
        string? serverUrl,
        string? portalUrl,
        string? pinnedPublisher,
        string? updateChannel,
        string productVersion,
        string? manifestKeyPin = null,
        string? updateEnabledDefault = null)
    {
        string channel = string.IsNullOrEmpty(updateChannel)
            ? StableChannel
            : updateChannel;
        bool isStable = string.Equals(channel, StableChannel, StringComparison.Ordinal);

        if (!string.IsNullOrEmpty(manifestKeyPin))
        {
            // On the stable channel a manifest key pin is only accepted
            // together with a publisher pin.
            if (!ReleaseKeyManifestVerifier.IsWellFormedPin(manifestKeyPin)
                || (isStable && string.IsNullOrEmpty(pinnedPublisher)))
            {
                throw new InvalidOperationException(PinInvalidCode);
            }
        }

        if (!string.IsNullOrEmpty(pinnedPublisher))
        {
            if (!PublisherPin.TryParse(pinnedPublisher, out PublisherPin? pin)
                || pin is null
                || (!pin.IsStrong && isStable))
            {
                throw new InvalidOperationException(PinInvalidCode);
            }
        }

        return new ServiceBuildConfig
        {
            // A non-HTTPS configured URL is a build defect, not a runtime one:
            // refuse it here, while a developer is still looking at the
            // pipeline, instead of handing the updater a URL it will reject on
            // every cycle forever.
            DefaultServerUrl = HttpsOrNull(serverUrl),
            DefaultPortalUrl = HttpsOrNull(portalUrl),
            PinnedPublisher = pinnedPublisher ?? string.Empty,
            UpdateChannel = channel,
            ProductVersion = productVersion,
            ManifestKeyPin = manifestKeyPin ?? string.Empty,
            UpdateEnabledDefault = ResidentAgentOptions.ParseUpdateEnabledDefault(updateEnabledDefault)
        };
    }

    /// <summary>
    /// Projects the build-stamped values onto the options object the pure
    /// state machine reads. <c>AllowDevHostHttp</c> is always <c>false</c>:
    /// a release build refuses an HTTP host even if one was stamped.
    /// </summary>
    public ResidentAgentOptions ToOptions(string dataRoot) => new()
    {
        DataRoot = dataRoot,
        ProductVersion = ProductVersion,
        DefaultServerUrl = DefaultServerUrl ?? HttpChannelContract.DefaultServerUrl,
        DefaultPortalUrl = DefaultPortalUrl ?? HttpChannelContract.DefaultPortalUrl,
        AllowDevHostHttp = false,
        UpdateChannel = UpdateChannel,
        PinnedPublisher = PinnedPublisher,
        ManifestKeyPin = ManifestKeyPin,
        DefaultUpdateEnabled = UpdateEnabledDefault
    };

    private static string? HttpsOrNull(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host))
        {
            throw new InvalidOperationException(UrlNotHttpsCode);
        }

        return url;
    }
}
