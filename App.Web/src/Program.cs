using App.Model.Response;
using App.Service.Extension;
using App.Service.Proxy;
using App.Service.System;
using App.Web.UI;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddServices();
// ClearProviders keeps framework log output off the console that ConsoleUI draws on.
builder.Logging.ClearProviders();

var app = builder.Build();
app.UseWebSockets();
// Any exception from later middleware becomes a 500 whose body is the exception message.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception exception)
    {
        Console.WriteLine($"[ ERROR ] {context.Request.Path}: {exception.Message}");
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        await context.Response.WriteAsync(exception.Message);
    }
});

app.Map("/proxy-settings-panel/ws", (HttpContext context, WebSocketService webSocketService) => webSocketService.Accept(context));

app.Map("/{scheme:regex(^https?$)}/{port:int}/{**path}", async (HttpContext context, ProxyService proxyService, string scheme, int port, string? path) =>
    await WriteResponse(context, await proxyService.ProxyToUrl(context.Request, $"{scheme}://localhost:{port}/{path}{context.Request.QueryString}")));

app.MapFallback("{**path}", async (HttpContext context, ProxyService proxyService) =>
    await WriteResponse(context, await proxyService.Handle(context.Request)));

// StartAsync returns once the server listens, so ui.Run can block this thread; the server is
// stopped only after the UI returns.
await app.StartAsync();

using (var ui = new ConsoleUI(
    app.Services.GetRequiredService<ProxyService>(),
    app.Services.GetRequiredService<TaskManager>(),
    app.Services.GetRequiredService<AppService>()))
{
    ui.Run();
}

await app.StopAsync();

static async Task WriteResponse(HttpContext context, ProxyResponse? response)
{
    // A null response writes nothing, so the status stays at its default.
    if (response == null)
    {
        return;
    }

    context.Response.StatusCode = response.StatusCode;
    foreach (var header in response.Headers)
    {
        // These two headers describe the upstream body framing; the server sets its own from the
        // bytes written below.
        if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
            && !header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers[header.Key] = header.Value;
        }
    }

    if (response.Content != null)
    {
        await context.Response.Body.WriteAsync(response.Content);
    }
}
