/*
 * Checks version lookup and the notice sent when an override target refuses connections. The first
 * test compares GetVersion with the shipped version.json, and GetLatestVersion with a release
 * server reached through LATEST_VERSION_URL. The second starts a WebSocket host built with
 * AddServices and connects a client. It then sends a request whose URL override points at a closed
 * port, and expects a thrown exception plus a JSON message to that client naming the group, app
 * and address.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using App.Service.Extension;
using App.Service.Proxy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace App.Tests;

public class UpgradeAndNoticeTests
{
    [Fact]
    public async Task CurrentVersionIsTheShippedFileAndLatestComesFromTheReleaseUrl()
    {
        await using var release = new TargetServer(context =>
            context.Response.WriteAsync("""{"version": {"major": 2, "minor": 3, "patch": 4}}"""));
        using var environment = new ProxyTestEnvironment("settings:\n  default:\n    url: http://127.0.0.1:9/\n");
        var service = environment.CreateProxyService();
        var shipped = JsonDocument.Parse(File.ReadAllText(ProxyTestEnvironment.ShippedFile("version.json"))).RootElement.GetProperty("version");

        // The variable is process-wide, so it is cleared in finally even when an assertion fails.
        Environment.SetEnvironmentVariable("LATEST_VERSION_URL", $"{release.Url}version.json");
        try
        {
            var current = await service.GetVersion();
            var latest = await service.GetLatestVersion();

            Assert.Equal(
                (shipped.GetProperty("major").GetInt32(), shipped.GetProperty("minor").GetInt32(), shipped.GetProperty("patch").GetInt32()),
                (current.Version.Major, current.Version.Minor, current.Version.Patch));
            Assert.Equal((2, 3, 4), (latest.Version.Major, latest.Version.Minor, latest.Version.Patch));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LATEST_VERSION_URL", null);
        }
    }

    [Fact]
    public async Task RefusedOverrideTargetIsAnnouncedToWebSocketClientsAndFailsTheRequest()
    {
        // Binding to port 0 and stopping at once yields a port with no listener, so the override's
        // connection is refused.
        var closedPort = new TcpListener(IPAddress.Loopback, 0);
        closedPort.Start();
        var port = ((IPEndPoint)closedPort.LocalEndpoint).Port;
        closedPort.Stop();
        using var environment = new ProxyTestEnvironment($"""
            settings:
              default:
                url: http://127.0.0.1:9/
                useOverrides: true
            groups:
              - id: api
                name: Api
                state: On
                overrides:
                  - id: down
                    method: GET
                    path: /down
                    type: URL
                    value: http://127.0.0.1:{port}/down
            apps:
              - id: api-app
                name: Api App
                relatedGroup: api
            """);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddServices();
        await using var app = builder.Build();
        app.UseWebSockets();
        app.Map("/proxy-settings-panel/ws", (HttpContext context, WebSocketService webSocketService) => webSocketService.Accept(context));
        await app.StartAsync();
        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri(app.Urls.Single().Replace("http", "ws") + "/proxy-settings-panel/ws"), CancellationToken.None);
        // Gives the server time to accept the socket before the failing request is sent.
        await Task.Delay(200);

        // ThrowsAsync expects exactly Exception, not a subtype; the message names the app linked
        // to the override's group through relatedGroup.
        var exception = await Assert.ThrowsAsync<Exception>(() =>
            environment.CreateProxyService().Handle(ProxyTestEnvironment.Request("GET", "/down")));

        var buffer = new byte[1024];
        // The token ends the wait after five seconds, so a missing notice fails the test instead
        // of hanging; one receive into 1024 bytes is expected to hold the whole message.
        var received = await client.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count)).RootElement;
        Assert.Equal("App Api App not working", exception.Message);
        Assert.Equal("Api", message.GetProperty("groupName").GetString());
        Assert.Equal("Api App", message.GetProperty("appName").GetString());
        Assert.Equal($"127.0.0.1:{port}", message.GetProperty("address").GetString());
    }
}
