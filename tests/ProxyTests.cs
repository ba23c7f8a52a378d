/*
 * Drives the proxy service against real loopback target servers, and checks its helpers directly.
 * Most tests build YAML settings with Config and run one request through a fresh
 * ProxyTestEnvironment. The Echo target reports the method, path, headers and body it received, so
 * Json can inspect what was forwarded. SendThroughOverride adds a single GET override and writes
 * files under the environment root for FILE and MERGE cases. The last tests call override
 * matching, JSON merging and PathModel parsing without a server.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Core.Exceptions;
using App.Core.Extensions;
using App.Model.Config;
using App.Model.Proxy;
using App.Model.Response;
using Microsoft.AspNetCore.Http;

namespace App.Tests;

public class ProxyTests
{
    /// <summary>
    /// The hosts and overrides strings are inserted without re-indentation, so callers start them
    /// with a newline and indent their list items themselves: two spaces for overrides, four for
    /// hosts.
    /// </summary>
    private static string Config(string targetUrl, string overrides = "[]", string hosts = "[]") => $"""
        settings:
          default:
            url: {targetUrl}
            cors: true
            useOverrides: true
          hosts: {hosts}
        overrides: {overrides}
        """;

    private static async Task<ProxyResponse> Send(ProxyTestEnvironment environment, string method, string pathAndQuery, string host = "localhost")
    {
        var response = await environment.CreateProxyService().Handle(ProxyTestEnvironment.Request(method, pathAndQuery, host));
        return response!;
    }

    private static async Task<ProxyResponse> SendThroughOverride(string overrideYaml, string pathAndQuery, TargetServer? target = null)
    {
        // A throwaway target is created only when the caller passes none; await using skips a
        // null, and a caller's target stays the caller's to dispose.
        await using var defaultTarget = target == null ? new TargetServer() : null;
        // The list item opens with id o and method GET at four-space indentation, so overrideYaml
        // must continue that item with four-space lines, as the raw strings below do.
        using var environment = new ProxyTestEnvironment(Config((target ?? defaultTarget)!.Url, $"\n  - id: o\n    method: GET\n{overrideYaml}"));
        Directory.CreateDirectory(Path.Combine(environment.Root, "files"));
        File.WriteAllText(Path.Combine(environment.Root, "files", "a.txt"), "file a");
        File.WriteAllText(Path.Combine(environment.Root, "files", "a.json"), "{\"a\": {\"z\": 9}}");
        return await Send(environment, "GET", pathAndQuery);
    }

    /// <summary>
    /// With the Echo target the body is the record of the request it saw, with camelCase keys such
    /// as method and path.
    /// </summary>
    private static JsonElement Json(ProxyResponse response) => JsonDocument.Parse(response.GetContent()).RootElement;

    [Fact]
    public async Task ForwardsRequestToTargetAndReturnsItsAnswer()
    {
        await using var target = new TargetServer();
        using var environment = new ProxyTestEnvironment(Config(target.Url));
        var request = ProxyTestEnvironment.Request("POST", "/api/items?page=2");
        request.ContentType = "application/json";
        request.Headers["X-Custom"] = "value";
        request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"name\":\"item\"}"));

        var response = (await environment.CreateProxyService().Handle(request))!;

        // Status and X-Target come from the Echo target, showing its answer is passed back;
        // Allow-Origin is expected because Config turns cors on.
        Assert.Equal(201, response.StatusCode);
        Assert.Equal(["yes"], response.Headers["X-Target"]);
        Assert.Equal(["*"], response.Headers["Access-Control-Allow-Origin"]);
        var seen = Json(response);
        Assert.Equal("POST", seen.GetProperty("method").GetString());
        Assert.Equal("/api/items?page=2", seen.GetProperty("path").GetString());
        Assert.Equal("value", seen.GetProperty("headers").GetProperty("X-Custom").GetString());
        Assert.StartsWith("application/json", seen.GetProperty("headers").GetProperty("Content-Type").GetString());
        Assert.Equal("{\"name\":\"item\"}", seen.GetProperty("body").GetString());

        // Checks that form fields and file parts reach the target intact; the boundary comes from
        // the form's own Content-Type.
        var form = new MultipartFormDataContent { { new StringContent("my title"), "title" }, { new ByteArrayContent("file a"u8.ToArray()), "upload", "a.txt" } };
        var formRequest = ProxyTestEnvironment.Request("POST", "/upload");
        formRequest.ContentType = form.Headers.ContentType!.ToString();
        formRequest.Body = await form.ReadAsStreamAsync();

        var formBody = Json((await environment.CreateProxyService().Handle(formRequest))!).GetProperty("body").GetString()!;

        Assert.Contains("name=title", formBody);
        Assert.Contains("my title", formBody);
        Assert.Contains("name=upload; filename=a.txt", formBody);
    }

    [Fact]
    public async Task MatchingHostGetsTheRequestWithLocalHostReplacedAndItsOverridesFirst()
    {
        await using var defaultTarget = new TargetServer();
        await using var hostTarget = new TargetServer();
        // Both entries point at the same target: the first URL ends in a slash and has its own
        // /shared override, the second lacks the slash and is matched by 127.0.0.2.
        var hosts = $"""

                - host: {hostTarget.Url}
                  domains: [127.0.0.1]
                  overrides:
                    - id: h
                      method: GET
                      path: /shared
                      type: CONTENT
                      value: from host
                - host: {hostTarget.Url.TrimEnd('/')}
                  domains: [127.0.0.2]
            """;
        var overrides = "\n  - id: g\n    method: GET\n    path: /shared\n    type: CONTENT\n    value: global";
        using var environment = new ProxyTestEnvironment(Config(defaultTarget.Url, overrides, hosts));
        var remoteHost = hostTarget.Url[7..^1];

        // The query carries an address on the request's host; the test expects it rewritten to the
        // host target's address, with percent-encoding allowed by the unescape below.
        var forwarded = Json(await Send(environment, "GET", "/api?back=http://127.0.0.1:5000/x", "127.0.0.1"));
        var overridden = await Send(environment, "GET", "/shared", "127.0.0.1");
        // Sent as localhost, which no host entry lists, so the global override must answer.
        var otherHost = await Send(environment, "GET", "/shared");
        // Expects a single slash between the slashless host URL and the path.
        var hostWithoutSlash = Json(await Send(environment, "GET", "/api", "127.0.0.2"));

        Assert.Equal($"/api?back=http://{remoteHost}/x", Uri.UnescapeDataString(forwarded.GetProperty("path").GetString()!));
        Assert.Equal("from host", overridden.GetContent());
        Assert.Equal("global", otherHost.GetContent());
        Assert.Equal("/api", hostWithoutSlash.GetProperty("path").GetString());
    }

    [Fact]
    public async Task ContentOverrideAnswersWithItsValueAndHeaders()
    {
        // Besides its value and listed headers, a CONTENT override takes HEADER data entries
        // written as name: value.
        var response = await SendThroughOverride("""
                path: /content
                type: CONTENT
                value: inline
                headers:
                  - key: Content-Type
                    value: text/plain
                data:
                  - type: HEADER
                    value: "X-Extra: 1"
            """, "/content");

        Assert.Equal("inline", response.GetContent());
        Assert.Equal(["text/plain"], response.Headers["Content-Type"]);
        Assert.Equal(["1"], response.Headers["X-Extra"]);
    }

    [Fact]
    public async Task FileOverrideReadsTheFileNamedByTheRegexGroup()
    {
        // A path starting with ~ is a regular expression; $1 takes the first group, so
        // /static/a.txt reads files/a.txt.
        var response = await SendThroughOverride("    path: ~^/static/(.*)$\n    type: FILE\n    value: files/$1", "/static/a.txt");

        Assert.Equal("file a", response.GetContent());
    }

    [Fact]
    public async Task SourceRootIsTakenFromTheEnvironmentAndNamedWhenUnset()
    {
        var overrideYaml = "    path: /source\n    type: FILE\n    value: ${SOURCE_ROOT}/files/a.txt";
        // Cleared first so a leftover value cannot hide the failure; the exception is expected to
        // name the missing variable.
        Environment.SetEnvironmentVariable("SOURCE_ROOT", null);
        var exception = await Assert.ThrowsAsync<EnvironmentVariableNotSetException>(() => SendThroughOverride(overrideYaml, "/source"));
        Assert.Contains("SOURCE_ROOT", exception.Message);

        Environment.SetEnvironmentVariable("SOURCE_ROOT", ".");
        try
        {
            Assert.Equal("file a", (await SendThroughOverride(overrideYaml, "/source")).GetContent());
        }
        finally
        {
            // Environment variables are process-wide, so the value is removed even when the
            // assertion fails.
            Environment.SetEnvironmentVariable("SOURCE_ROOT", null);
        }
    }

    [Fact]
    public async Task UrlOverrideForwardsToItsUrl()
    {
        await using var other = new TargetServer();
        // The target URL ends with a slash, so the first group is appended directly after it; the
        // expected /item?q=1 shows the query reaches the target.
        var response = await SendThroughOverride($"    path: ~^/other/(.*)$\n    type: URL\n    value: {other.Url}$1", "/other/item?q=1");

        Assert.Equal(201, response.StatusCode);
        Assert.Equal("/item?q=1", Json(response).GetProperty("path").GetString());
    }

    [Fact]
    public async Task MergeOverrideMergesJsonFromUrlFileAndContent()
    {
        await using var target = new TargetServer(context => context.Response.WriteAsync(
            $$"""{"a": {"x": 1, "y": 2}, "query": "{{context.Request.Path}}{{context.Request.QueryString}}"}"""));
        // Sources merge in order: the URL answer gives a.x 1 and a.y 2, the file adds a.z 9, the
        // content sets a.y to 3 and adds list. $targetUrl and $targetQueryParams expand to the
        // target URL and the incoming k=v, so the URL source fetches /data?k=v.
        var response = await SendThroughOverride("""
                path: /merged.json
                type: MERGE
                value: JSON
                data:
                  - type: URL
                    value: $targetUrldata?$targetQueryParams
                  - type: FILE
                    value: files/a.json
                  - type: CONTENT
                    value: '{"a": {"y": 3}, "list": [1]}'
            """, "/merged.json?k=v", target);

        var merged = JsonNode.Parse(response.GetContent())!;
        Assert.Equal("""{"a":{"x":1,"y":3,"z":9},"query":"/data?k=v","list":[1]}""", merged.ToJsonString());
    }

    [Fact]
    public async Task MergeOverrideJoinsTextByLines()
    {
        var response = await SendThroughOverride("""
                path: /merged.txt
                type: MERGE
                value: TEXT
                data:
                  - type: CONTENT
                    value: first
                  - type: FILE
                    value: files/a.txt
            """, "/merged.txt");

        // TEXT merging joins the sources in order with a single newline.
        Assert.Equal("first\nfile a", response.GetContent());
    }

    [Fact]
    public async Task InjectOverrideInsertsAtEveryPosition()
    {
        await using var target = new TargetServer(TargetServer.Html);
        var response = await SendThroughOverride("""
                path: /page
                type: INJECT
                data:
                  - { type: start, value: "[s]" }
                  - { type: head-start, value: "[hs]" }
                  - { type: head-end, value: "[he]" }
                  - { type: body-start, value: "[bs]" }
                  - { type: body-end, value: "[be]" }
                  - { type: end, value: "[e]" }
                  - { type: HEADER, value: "X-Extra: 1" }
            """, "/page", target);

        // Markers go before <html>, after <head>, before </head>, after <body>, before </body> and
        // after </html>.
        Assert.Equal("[s]<html><head>[hs]<title>t</title>[he]</head><body>[bs]<a href=\"/x\">x</a>[be]</body></html>[e]", response.GetContent());
        Assert.Equal(["1"], response.Headers["X-Extra"]);
    }

    [Fact]
    public async Task ProxyToUrlRewritesRootRelativeLinksToTheProxyPath()
    {
        await using var target = new TargetServer(TargetServer.Html);
        using var environment = new ProxyTestEnvironment(Config(target.Url));
        var port = new Uri(target.Url).Port;

        var response = await environment.CreateProxyService().ProxyToUrl(ProxyTestEnvironment.Request("GET", "/page"), $"{target.Url}page");

        // Expects a base tag right after <head>, and the root-relative link /x moved under the
        // same /http/{port}/ prefix.
        Assert.Contains($"<head>\n  <base href=\"/http/{port}/\">", response!.GetContent());
        Assert.Contains($"href=\"/http/{port}/x\"", response.GetContent());
    }

    [Fact]
    public void OverrideMatchesMethodAndPathAndFillsRegexGroupsIntoACopy()
    {
        var regexOverride = new ConfigOverrideModel { Method = "GET", Path = "~^/users/(\\d+)/(\\w+)$", Value = "users/$1-$2.json" };
        var plainOverride = new ConfigOverrideModel { Method = "GET", Path = "/users" };

        // A match returns a copy with the groups filled in, 42 and posts giving
        // users/42-posts.json, while the original keeps its placeholders.
        var matched = regexOverride.IsMatch("GET", "/users/42/posts");

        Assert.Equal("users/42-posts.json", matched!.Value);
        Assert.Equal("users/$1-$2.json", regexOverride.Value);
        Assert.Null(regexOverride.IsMatch("POST", "/users/42/posts"));
        Assert.Null(regexOverride.IsMatch("GET", "/users/abc/posts"));
        // A plain path ignores the query and returns the same instance; it must equal the whole
        // path, so /users/1 does not match.
        Assert.Same(plainOverride, plainOverride.IsMatch("GET", "/users?page=1"));
        Assert.Null(plainOverride.IsMatch("GET", "/users/1"));
    }

    [Fact]
    public void JsonMergeIsDeepForObjectsAndLetsTheSecondWinOtherwise()
    {
        // Objects merge key by key; anything else from the second replaces the first: c becomes
        // [3], d turns from a string into an object, and e stays as an explicit null.
        var merged = JsonNode.Parse("""{"a": {"b": 1, "c": [1, 2]}, "d": "x"}""")!
            .Merge(JsonNode.Parse("""{"a": {"c": [3], "e": null}, "d": {"f": 1}}""")!);

        Assert.Equal("""{"a":{"b":1,"c":[3],"e":null},"d":{"f":1}}""", merged.ToJsonString());
    }

    [Fact]
    public void PathModelStringFormRoundTrips()
    {
        // The query is split off and decoded, so q reads a b, and ToString encodes it back to the
        // same text, so parsing twice changes nothing.
        var path = new PathModel("/search?q=a%20b&page=2");

        Assert.Equal("/search", path.Url);
        Assert.Equal("a b", path.QueryParams!["q"]);
        Assert.Equal("/search?q=a%20b&page=2", path.ToString());
        Assert.Equal(path.ToString(), new PathModel(path.ToString()).ToString());
        // A ~ regex path is kept verbatim; its escaped ? is not taken as a query separator.
        Assert.Equal("~^/api/(.*)\\?x=1$", new PathModel("~^/api/(.*)\\?x=1$").ToString());
    }
}
