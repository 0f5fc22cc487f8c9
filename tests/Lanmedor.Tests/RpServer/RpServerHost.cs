using System.Net.Http.Headers;
using Lanmedor.Api;
using Lanmedor.Api.Limits;
using Lanmedor.Core;
using Lanmedor.Core.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RpServer;

namespace Lanmedor.Tests.RpServer;

/// <summary>The stand-in on a free loopback port, an API client and a control client for it.</summary>
internal sealed class RpServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _control;

    private RpServerHost(WebApplication app, string updates)
    {
        _app = app;
        Updates = updates;
        var address = RpServerApp.BaseAddress(app);
        BaseAddress = address;
        // The trailing slash keeps relative paths passed to Control under control/; without it the
        // last segment would be replaced.
        _control = new HttpClient { BaseAddress = new Uri(address, "control/") };
        Client = new RpApiClient(new RpApiOptions { BaseUrl = address }, ApiRateState.CreateDefault(TimeProvider.System),
            TimeProvider.System);
    }

    public RpApiClient Client { get; }

    public Uri BaseAddress { get; }

    /// <summary>The pin of the server's release key, as it prints it at start.</summary>
    public string ReleaseKeyPin => _app.Services.GetRequiredService<ServerKeys>().ReleaseKeyPin;

    public string Updates { get; }

    public static async Task<RpServerHost> StartAsync()
    {
        // The host owns this folder and deletes it in DisposeAsync.
        string updates = Directory.CreateTempSubdirectory("rp-updates-").FullName;
        // Port 0 lets the OS pick a free loopback port; BaseAddress reads back the one it bound.
        var app = RpServerApp.Build(new RpServerSettings { Port = 0, Updates = updates, PhaseStep = TimeSpan.Zero });
        await app.StartAsync();
        return new RpServerHost(app, updates);
    }

    /// <summary>A caller with a key of its own, so each test has its own state on the server.</summary>
    public ApiCaller Caller() => new("company-1", new SecretString("key-" + Guid.NewGuid().ToString("N")), CompanyMode.Live);

    /// <summary>What the stand-in keeps for the caller's key.</summary>
    public KeyState State(ApiCaller caller) => ((RpState)_app.Services.GetService(typeof(RpState))!).Key(caller.Key.Reveal());

    public Task<HttpResponseMessage> Control(ApiCaller caller, HttpMethod method, string path, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", caller.Key.Reveal());
        return _control.SendAsync(request);
    }

    public async ValueTask DisposeAsync()
    {
        // The clients go first and the folder last, so it is only deleted once the server has
        // stopped.
        Client.Dispose();
        _control.Dispose();
        await _app.DisposeAsync();
        Directory.Delete(Updates, recursive: true);
    }
}
