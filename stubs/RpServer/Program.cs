// Stand-in for the RP server (the engine's remote peer), which can't be had on this machine.
// It serves the /rp/v1 surface RpApiClient calls, on the loopback address only, over HTTPS with a
// certificate it makes and trusts for the current user. State lives in memory; keys and the
// certificate live in the state folder so a restart keeps the same trust and release-key pin.
//
//   dotnet run --project stubs/RpServer -- --port 8443 --updates <folder> [--state <folder>]
//       [--trust true|false] [--phase-step-seconds 5] [--lease-seconds 300]
//       [--keep-alive-seconds 15] [--min-supported-version 0.0.0]
using Microsoft.Extensions.Configuration;
using RpServer;

var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
var settings = RpServerSettings.From(configuration);
await using var app = RpServerApp.Build(settings);
await app.StartAsync();

Console.WriteLine($"RP stand-in listening on {RpServerApp.BaseAddress(app)}");
Console.WriteLine($"TLS certificate: {settings.CertificatePath} (thumbprint {app.Services.GetRequiredService<ServerKeys>().Tls.Thumbprint})"
    + (settings.Trust ? ", trusted in the current user's root store" : ", not trusted (--trust false)"));
Console.WriteLine($"Release key pin: {app.Services.GetRequiredService<ServerKeys>().ReleaseKeyPin}");
Console.WriteLine($"Updates folder: {settings.Updates ?? "(none)"}");
await app.WaitForShutdownAsync();

namespace RpServer
{
    /// <summary>The stand-in's settings, from the command line (<c>--port 8443</c> and so on).</summary>
    public sealed record RpServerSettings
    {
        /// <summary>The loopback port; 0 takes a free one.</summary>
        public int Port { get; init; } = 8443;

        /// <summary>The folder of releases: <c>&lt;channel&gt;/&lt;version&gt;.msi</c>; none serves no release.</summary>
        public string? Updates { get; init; }

        /// <summary>Where the TLS certificate and the release key are kept between runs.</summary>
        public string State { get; init; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Lanmedor.RpServer");

        /// <summary>Whether the TLS certificate is added to the current user's root store.</summary>
        public bool Trust { get; init; } = true;

        /// <summary>How often an outbound document's phases move on by themselves; zero leaves it to the control route.</summary>
        public TimeSpan PhaseStep { get; init; } = TimeSpan.FromSeconds(5);

        /// <summary>How long an inbound lease holds.</summary>
        public TimeSpan Lease { get; init; } = TimeSpan.FromMinutes(5);

        /// <summary>How often the event stream sends a keep-alive comment.</summary>
        public TimeSpan KeepAlive { get; init; } = TimeSpan.FromSeconds(15);

        /// <summary>The manifest's <c>minSupportedVersion</c>.</summary>
        public string MinSupportedVersion { get; init; } = "0.0.0";

        /// <summary>The TLS certificate, public part, PEM: what a client that does not use the user store adds.</summary>
        public string CertificatePath => Path.Combine(State, "tls.crt");

        public static RpServerSettings From(IConfiguration configuration)
        {
            var defaults = new RpServerSettings();
            return new RpServerSettings
            {
                Port = configuration.GetValue("port", defaults.Port),
                Updates = configuration["updates"] is { Length: > 0 } updates ? Path.GetFullPath(updates) : null,
                State = configuration["state"] is { Length: > 0 } state ? Path.GetFullPath(state) : defaults.State,
                Trust = configuration.GetValue("trust", defaults.Trust),
                PhaseStep = TimeSpan.FromSeconds(configuration.GetValue("phase-step-seconds", defaults.PhaseStep.TotalSeconds)),
                Lease = TimeSpan.FromSeconds(configuration.GetValue("lease-seconds", defaults.Lease.TotalSeconds)),
                KeepAlive = TimeSpan.FromSeconds(configuration.GetValue("keep-alive-seconds", defaults.KeepAlive.TotalSeconds)),
                MinSupportedVersion = configuration["min-supported-version"] ?? defaults.MinSupportedVersion,
            };
        }
    }
}
