using App.Service.Extension;
using App.Service.Proxy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

// A temporary working directory with data/configuration.yml (and the user file when given),
// and the services joined as the program joins them.
public sealed class ProxyTestEnvironment : IDisposable
{
    /// <summary>
    /// The current directory is process-wide. It is saved here and put back in Dispose.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();

    public string Root { get; } = Directory.CreateTempSubdirectory("app-proxy-tests").FullName;
    /// <summary>
    /// The services are registered with AddServices, the same call Program uses.
    /// </summary>
    public ServiceProvider Services { get; } = new ServiceCollection().AddServices().BuildServiceProvider();

    public ProxyTestEnvironment(string baseYaml, string? userYaml = null)
    {
        Directory.CreateDirectory(DataPath());
        File.WriteAllText(DataPath("configuration.yml"), baseYaml);
        if (userYaml != null)
        {
            File.WriteAllText(DataPath("configuration.local.yml"), userYaml);
        }

        // Set last, once data/ exists. The services find data/ through the current directory.
        Directory.SetCurrentDirectory(Root);
    }

    /// <summary>
    /// Resolves path against the directory four levels above the test binaries.
    /// </summary>
    public static string ShippedFile(string path) => Path.Combine(AppContext.BaseDirectory, "../../../..", path);

    public string DataPath(string file = "") => Path.Combine(Root, "data", file);

    public ProxyService CreateProxyService() => Services.GetRequiredService<ProxyService>();

    /// <summary>
    /// Builds a request with no server behind it, split at the first '?'. For example, "/a?b=1"
    /// gives Path "/a" and QueryString "?b=1", on host port 5000.
    /// </summary>
    public static HttpRequest Request(string method, string pathAndQuery, string host = "localhost")
    {
        var context = new DefaultHttpContext();
        var queryIndex = pathAndQuery.IndexOf('?');
        context.Request.Method = method;
        context.Request.Scheme = "http";
        context.Request.Protocol = "HTTP/1.1";
        context.Request.Host = new HostString(host, 5000);
        context.Request.Path = queryIndex == -1 ? pathAndQuery : pathAndQuery[..queryIndex];
        context.Request.QueryString = queryIndex == -1 ? QueryString.Empty : new QueryString(pathAndQuery[queryIndex..]);
        return context.Request;
    }

    public void Dispose()
    {
        // The directory is restored before Root is deleted, so nothing afterwards resolves into
        // the removed tree.
        Directory.SetCurrentDirectory(_previousDirectory);
        Services.Dispose();
        Directory.Delete(Root, true);
    }
}
