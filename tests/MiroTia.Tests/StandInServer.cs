using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using TorterelBackend;

namespace MiroTia.Tests;

// Starts the stand-in for the product's servers (stubs/TorterelBackend) in-process on a free loopback port.
public sealed class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServer(WebApplication app, Uri baseAddress)
    {
        _app = app;
        BaseAddress = baseAddress;
    }

    public Uri BaseAddress { get; }

    public static async Task<StandInServer> StartAsync(IReadOnlyDictionary<string, string?>? settings = null)
    {
        // Port 0 lets the OS choose a free port, and the real address is read back after start.
        // Warning-level logging keeps test output quiet.
        var args = new List<string> { "--urls=http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" };
        foreach ((string key, string? value) in settings ?? new Dictionary<string, string?>())
        {
            // Null values are skipped, so a null setting never reaches the command line.
            if (value is not null)
                args.Add($"--{key}={value}");
        }

        WebApplication app = TorterelBackendApp.Build(args.ToArray());
        await app.StartAsync();
        // The bound address is known only after StartAsync.
        string address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash makes relative paths resolve under the base instead of replacing its
        // last segment.
        var baseAddress = new Uri(address.TrimEnd('/') + "/");

        // One request before handing the server out, so that its first-request start-up cost
        // does not fall inside a caller's timed measurement.
        using (var client = new HttpClient { BaseAddress = baseAddress })
            (await client.GetAsync("speedtest/download?bytes=1")).EnsureSuccessStatusCode();
        return new StandInServer(app, baseAddress);
    }

    // A loopback socket bound but never listening: connections to its port are refused while it is open.
    public static Socket BindClosedSocket()
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // The caller owns the socket; the port is refused only while it stays open.
        return socket;
    }

    public async ValueTask DisposeAsync()
    {
        // The app is stopped before it is disposed.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
