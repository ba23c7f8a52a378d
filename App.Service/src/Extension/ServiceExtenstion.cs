/*
 * Registers the service layer for dependency injection. System, config, task, WebSocket and group
 * tracking services are singletons, proxy and app services are transient, and a named ProxyClient
 * HttpClient is added.
 */
using App.Service.Config;
using App.Service.Proxy;
using App.Service.System;

namespace App.Service.Extension;

public static class ServiceExtenstion
{
    public static IServiceCollection AddServices(this IServiceCollection services)
    {
        // Singletons für System-Services
        services.AddSingleton<FileSystemService>();
        services.AddSingleton<CommandLineService>();

        services.AddSingleton<ConfigurationMergerService>();


        services.AddHttpClient("ProxyClient", client =>
        {
            // Asks upstream servers for identity encoding, so response bodies arrive uncompressed.
            client.DefaultRequestHeaders.Add("Accept-Encoding", "identity");
        })
        .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false  // KRITISCH: Proxy muss selbst Redirects managen
        });

        services.AddSingleton<TaskManager>();
        services.AddSingleton<WebSocketService>();
        services.AddSingleton<GroupTrackingService>();

        // Transient Services
        services.AddTransient<ProxyService>();

        // Application Services (Transient)
        services.AddTransient<AppService>();

        return services;
    }
}
