/*
 * Hosts a minimal ASP.NET Core app on a loopback port chosen by the system, running a caller's
 * handler or Echo, with Html as a ready handler for page tests.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace App.Tests;

// A target site on loopback. Without a handler it answers 201 with the request it saw, as JSON.
public sealed class TargetServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string Url { get; }

    public TargetServer(RequestDelegate? handler = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, so several servers can run at once.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.Run(handler ?? Echo);
        _app.StartAsync().GetAwaiter().GetResult();
        // After start, Urls holds the real bound address; the trailing slash lets callers append
        // paths such as page.
        Url = _app.Urls.Single() + "/";
    }

    public static Task Html(HttpContext context)
    {
        context.Response.ContentType = "text/html";
        return context.Response.WriteAsync("<html><head><title>t</title></head><body><a href=\"/x\">x</a></body></html>");
    }

    private static async Task Echo(HttpContext context)
    {
        var body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
        context.Response.StatusCode = 201;
        context.Response.Headers["X-Target"] = "yes";
        // Web serializer defaults give camelCase property names, while the header dictionary keys
        // keep their case.
        await context.Response.WriteAsJsonAsync(new
        {
            context.Request.Method,
            Path = context.Request.Path + context.Request.QueryString,
            Headers = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
            Body = body
        });
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
