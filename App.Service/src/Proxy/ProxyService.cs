/*
 * Serves as a local reverse proxy. Each incoming request is either answered by an override rule or
 * forwarded to a remote URL, with the headers and body copied across. Handle drives one request:
 * it stores the request, reloads configuration through Init and LoadConfiguration, picks the
 * matching host, then uses GetOverride and ApplyOverride or MakeRealRequest, both of which reach
 * SendRequestAsync. Request, Params, Host, LocalHost and RemoteHost are instance state that Handle
 * or ProxyToUrl set per call, so the header and body helpers depend on one of them running first.
 * Configuration merges a base YAML file with a user file of changes, which Save and the backup
 * methods write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Serialization;
using System.Net.Http.Headers;
using Microsoft.Extensions.Primitives;
using App.Core.Extensions;

namespace App.Service.Proxy
{
    /// <summary>
    /// Per-request data lives in instance fields, so each call to Handle or ProxyToUrl overwrites
    /// what the previous call set. Request in particular must be assigned before any method that
    /// forwards a request is used.
    /// </summary>
    public class ProxyService
    {
        private readonly App.Service.System.FileSystemService _fileSystemService;
        private readonly global::System.Net.Http.HttpClient _httpClient;
        private readonly App.Service.System.CommandLineService _commandLineService;
        private readonly App.Service.Config.ConfigurationMergerService _configurationMergerService;
        /// <summary>
        /// Holds the last merged configuration together with its LastChange stamp.
        /// LoadConfiguration compares file write times against that stamp to decide whether it can
        /// reuse this object instead of reading and merging the YAML files again.
        /// </summary>
        private App.Model.Config.ConfigModel Configuration;
        /// <summary>
        /// The configured host whose Match accepted the current request's domain. Handle resets it
        /// to null first, so an unmatched request never inherits the previous request's host or its
        /// overrides.
        /// </summary>
        private App.Model.Config.ConfigHostModel? Host { get; set; }
        /// <summary>
        /// Effective settings for the current request, built fresh by ReadParameters in Init and
        /// then filled from the configured defaults. After Init runs with a request, Url ends with
        /// "/", which the path concatenations further down rely on.
        /// </summary>
        private App.Model.Config.ConfigSettingsDefaultModel Params;
        private App.Model.Config.ConfigModel Config;
        /// <summary>
        /// The incoming request currently being proxied. It is the source of the forwarded headers,
        /// the body, the form data and the HTTP method, and SendRequestAsync throws while it is
        /// still null.
        /// </summary>
        private Microsoft.AspNetCore.Http.HttpRequest Request;
        
        /// <summary>
        /// The client-facing host including its port, which Handle sets. AddHeaders replaces it
        /// with RemoteHost in forwarded header values when both are non-empty.
        /// </summary>
        private string LocalHost { get; set; } = string.Empty;
        private string RemoteHost { get; set; } = string.Empty;

        /// <summary>
        /// Compared against the lower-cased header name, so matching ignores case. Content-Type is
        /// listed because the forwarded body's HttpContent carries its own content type, and the
        /// other entries describe the local connection or transport rather than the request itself.
        /// </summary>
        private static readonly string[] HeadersNotAllowedToResend = [
            "host",
            "date",
            "connection",
            "content-length",
            "server",
            "access-control-allow-headers",
            "access-control-allow-origin",
            "access-control-expose-headers",
            "vary",
            "transfer-encoding",
            "accept-encoding",
            "if-modified-since",
            "content-type"
        ];

        /// <summary>
        /// Groups whose target line is left out of the console log. Plain proxied requests are
        /// logged as PROXY, so only their request path is printed.
        /// </summary>
        private static readonly string[] GroupToSkipUrl = [
            "PROXY",
            "Proxy Settings Panel"
        ];

        /// <summary>
        /// Groups whose request line is not printed at all. Combined with GroupToSkipUrl, the
        /// settings panel's own asset requests produce no console output.
        /// </summary>
        private static readonly string[] GroupToSkipHeader = [
            "Proxy Settings Panel"
        ];

        private static readonly Dictionary<string, string> DefaultSendingHeader = new Dictionary<string, string>(){
            { "Accept-Encoding", "identity" }
        };

        /// <summary>
        /// Both paths are relative. FindConfigurationPaths searches for the base file from the
        /// working directory upward, and the user file is placed either in an external directory or
        /// next to the base file's data folder.
        /// </summary>
        private readonly string _configFilePath =  "data/configuration.yml";
        private readonly string _userConfigFilePath = "data/configuration.local.yml";

        public ProxyService(
            App.Service.System.FileSystemService fileSystemService,
            global::System.Net.Http.IHttpClientFactory httpClientFactory,
            App.Service.System.CommandLineService commandLineService,
            App.Service.Config.ConfigurationMergerService configurationMergerService)
        {
            _fileSystemService = fileSystemService;
            // Every outgoing call, including the version check, uses this named client, so its
            // handler settings apply to all forwarded traffic.
            _httpClient = httpClientFactory.CreateClient("ProxyClient");
            _commandLineService = commandLineService;
            _configurationMergerService = configurationMergerService;
            // Loads the configuration during construction. Because FindConfigurationPaths throws
            // when no base file is found in any parent directory, the service cannot be built
            // without one. Request is still null at this point, so Init stops right after loading
            // the configuration.
            Init(_configFilePath);
        }

        public async Task<App.Model.Config.VersionModel> GetVersion()
        {
            // The relative path is handed to FileSystemService as it stands. When nothing can be
            // read, an empty VersionModel is returned instead of null.
            var currentVersion = await _fileSystemService.ReadJson<App.Model.Config.VersionModel>("../../../../version.json");
            return currentVersion ?? new App.Model.Config.VersionModel();
        }

        public async Task<App.Model.Config.VersionModel> GetLatestVersion()
        {
            // The LATEST_VERSION_URL environment variable overrides the built-in address, which
            // allows the version check to be pointed elsewhere without rebuilding.
            string versionUrl = Environment.GetEnvironmentVariable("LATEST_VERSION_URL") ?? "https://proxy.example/release/version.json";
            var proxyResponse = await _httpClient.GetAsync(versionUrl);
            string? jsonOut = await proxyResponse.Content.ReadAsStringAsync();
            if (jsonOut == null)
            {
                return new App.Model.Config.VersionModel();
            }

            // Falls back to an empty model whenever parsing yields null, so callers always receive
            // an object.
            return _fileSystemService.ParseJson<App.Model.Config.VersionModel>(jsonOut) ?? new App.Model.Config.VersionModel();
        }

        public async Task<App.Model.Config.ConfigModel> Save(App.Model.Config.ConfigModel config)
        {
            // Ids are assigned before the diff, so newly created groups reach the user file with
            // stable ids that later loads and duplicate checks can rely on.
            EnsureGroupIds(config);
            var (basePath, userPath) = FindConfigurationPaths(_configFilePath);

            var baseConfig = await _fileSystemService.ReadYaml<App.Model.Config.ConfigModel>(basePath);
            if (baseConfig == null)
            {
                throw new global::System.Exception("Cannot load base configuration");
            }

            // Only the differences from the base file are saved; the base YAML itself is never
            // rewritten here. The base file is read again from disk, so the comparison is made
            // against the file's current contents rather than the cached Config.
            var userPartialConfig = _configurationMergerService.GenerateUserConfigFromChanges(baseConfig, config);
            await SaveUserConfiguration(userPath, userPartialConfig);

            // Writing the user file changes its write time, which invalidates the
            // LoadConfiguration cache. The returned Config is therefore the freshly merged result
            // rather than the object passed in.
            LoadConfiguration(_configFilePath);
            return Config;
        }

        public App.Model.Config.ConfigModel GetConfig()
        {
            return this.Config;
        }

        public void Init(string configFile)
        {
            // Uses the cached configuration unless either YAML file has changed, then starts
            // Params from a fresh default object.
            this.LoadConfiguration(configFile);
            this.Params = this.ReadParameters();

            // This object belongs to Config, which is the same instance as the cached
            // Configuration. The assignments below therefore persist into later requests until the
            // configuration is reloaded from disk.
            App.Model.Config.ConfigSettingsDefaultModel defaultSettings = this.Config.Settings.Default;

            // The constructor reaches this point with no request, so only the configuration gets
            // loaded. Handle assigns Request before calling Init so that the steps below run.
            if (Request == null)
                return;

            int? port = Request.Host.Port;
            // Keeps the configured port when the request carries no explicit port. For example,
            // "localhost:5000" yields 5000, while "localhost" alone leaves the configured value.
            defaultSettings.Port = port.HasValue ? port.GetValueOrDefault() : defaultSettings.Port;
            defaultSettings.Protocol = Request.Protocol;
            defaultSettings.Host = Request.Host.Host;

            // Each parameter falls back to the default when it is unset. False counts as unset for
            // the two flags, null for the strings and 0 for the port, so a true default can never
            // be switched off through Params.
            Params.Cors = Params.Cors ? Params.Cors : defaultSettings.Cors;
            Params.Host = Params.Host != null ? Params.Host : defaultSettings.Host;
            Params.Port = Params.Port != 0 ? Params.Port : defaultSettings.Port;
            Params.Protocol = Params.Protocol != null ? Params.Protocol : defaultSettings.Protocol;
            Params.Url = Params.Url != null ? Params.Url : defaultSettings.Url;
            Params.UseOverrides = Params.UseOverrides ? Params.UseOverrides : defaultSettings.UseOverrides;

            if (!Params.Url.EndsWith("/"))
            {
                Params.Url += "/";
            }
        }

        private string InClientApp(string file)
        {
            // With ASPNETCORE_ENVIRONMENT set to "Localhost", panel assets come from the client
            // app's build output folder; in every other environment they come from a folder named
            // ClientApp.
            string? environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (environment == "Localhost")
            {
                return "src/ClientApp/dist/browser/" + file;
            }

            return "ClientApp/" + file;
        }
        /// <summary>
        /// Returns the first rule whose IsMatch yields a result, searching in a fixed order:
        /// built-in panel assets, the matched host's overrides, global overrides, then enabled
        /// groups in configuration order. Rules that come earlier win, so a group rule can never
        /// shadow a panel asset or a host rule.
        /// </summary>
        private App.Model.Config.ConfigOverrideModel? GetOverride(string method, App.Model.Proxy.PathModel path)
        {
            // Non changeable : Configuration Panel
            List<App.Model.Config.ConfigOverrideModel> availableOverrides = [
                new App.Model.Config.ConfigOverrideModel {
                    // These rules cannot be changed through configuration. Each one maps a panel
                    // asset path to a file under InClientApp, so that panel is always served even
                    // when no user rule exists.
                    Method = "GET",
                    Path = "~^/proxy-settings-panel/([^$]{1,}).js",
                    Type = "FILE",
                    Value = InClientApp("$1.js"),
                    Headers = [ new App.Model.Config.ConfigOverrideHeaderModel("Content-Type", "text/javascript") ],
                    GroupName = "Proxy Settings Panel"
                },
                new App.Model.Config.ConfigOverrideModel {
                    Method = "GET",
                    Path = "~^/proxy-settings-panel/([^$]{1,}).css",
                    Type = "FILE",
                    Value = InClientApp("$1.css"),
                    Headers = [ new App.Model.Config.ConfigOverrideHeaderModel("Content-Type", "text/css") ],
                    GroupName = "Proxy Settings Panel"
                },
                new App.Model.Config.ConfigOverrideModel {
                    Method = "GET",
                    Path = "~^/proxy-settings-panel/([^$]{1,}).js.map",
                    Type = "FILE",
                    Value = InClientApp("$1.js.map"),
                    Headers = [ new App.Model.Config.ConfigOverrideHeaderModel("Content-Type", "text/plain") ],
                    GroupName = "Proxy Settings Panel"
                },
                new App.Model.Config.ConfigOverrideModel {
                    Method = "GET",
                    Path = "~^/proxy-settings-panel/([^$]{1,}).svg",
                    Type = "FILE",
                    Value = InClientApp("$1.svg"),
                    Headers = [ new App.Model.Config.ConfigOverrideHeaderModel("Content-Type", "image/svg+xml") ],
                    GroupName = "Proxy Settings Panel"
                }
            ];

            // IsMatch may return a different override object than the one it was called on.
            // Whatever it returns is what ApplyOverride and the request log receive.
            foreach (App.Model.Config.ConfigOverrideModel? availableOverride in availableOverrides)
            {
                App.Model.Config.ConfigOverrideModel? theOverride = availableOverride.IsMatch(method, path);
                if (theOverride != null)
                {
                    return theOverride;
                }
            }


            if (Host?.Overrides != null)
            {
                foreach (App.Model.Config.ConfigOverrideModel? availableOverride in Host.Overrides)
                {
                    // GroupName is written onto the configuration's own override objects. It is
                    // used only for logging and for lookups in HandleConnectionRefused, and is
                    // recomputed on every match attempt.
                    availableOverride.GroupName = $"Host: {Host.Host}";
                    App.Model.Config.ConfigOverrideModel? theOverride = availableOverride.IsMatch(method, path);
                    if (theOverride != null)
                    {
                        return theOverride;
                    }
                }
            }

            if (Config.Overrides != null)
            {
                foreach (App.Model.Config.ConfigOverrideModel? availableOverride in Config.Overrides)
                {
                    availableOverride.GroupName = $"Global Overrides";
                    App.Model.Config.ConfigOverrideModel? theOverride = availableOverride.IsMatch(method, path);
                    if (theOverride != null)
                    {
                        return theOverride;
                    }
                }
            }

            if (Config.Groups != null)
            {
                // Disabled groups are skipped completely. A group without a Name is labelled with
                // its Id, which EnsureGroupIds guarantees is not empty.
                foreach (App.Model.Config.ConfigGroupModel? group in Config.Groups.Where(g => g.Enabled))
                {
                    foreach (App.Model.Config.ConfigOverrideModel? availableOverride in group.Overrides)
                    {
                        availableOverride.GroupName = group.Name ?? group.Id;
                        App.Model.Config.ConfigOverrideModel? theOverride = availableOverride.IsMatch(method, path);
                        if (theOverride != null)
                        {
                            return theOverride;
                        }
                    }
                }
            }

            return null;
        }

        public App.Model.Config.ConfigHostModel? GetCurrentHost(IEnumerable<App.Model.Config.ConfigHostModel> hosts, string domain)
        {
            // Walks the hosts in configuration order and returns whatever the first successful
            // Match gives back, or null when no host claims the domain.
            foreach (App.Model.Config.ConfigHostModel? aHost in hosts)
            {
                App.Model.Config.ConfigHostModel? host = aHost.Match(domain);
                if (host != null)
                {
                    return host;
                }
            }

            return null;
        }
        public async Task<App.Model.Response.ProxyResponse?> Handle(HttpRequest request)
        {
            // The fields are reset before use so no value carries over from an earlier request.
            // Init has to run after Request is set, so that the request's port, protocol and host
            // become the defaults.
            Request = request;
            Init(_configFilePath);
            Host = null;
            LocalHost = string.Empty;
            RemoteHost = string.Empty;

            // Request.Host.Value includes the port, for example "localhost:5000". Host matching
            // below uses only the host name without the port.
            var response = new App.Model.Response.ProxyResponse() { LocalHost = LocalHost = Request.Host.Value };
            App.Model.Config.ConfigHostModel? host = GetCurrentHost(Config.Settings.Hosts, Request.Host.Host);

            if (host != null)
            {
                Params.Url = host.Host.EndsWith("/") ? host.Host : host.Host + "/";
                response.RemoteHost = host.Host.Replace("https://", "").Replace("http://", "");
                if (response.RemoteHost.EndsWith("/"))
                {
                    response.RemoteHost = response.RemoteHost.Substring(0, response.RemoteHost.Length - 1);
                }

                RemoteHost = response.RemoteHost;
                Host = host;
            }

            // These headers are added first and then combined with whatever the override or the
            // upstream response supplies.
            if (Params.Cors)
            {
                response
                    .AddHeader("Access-Control-Allow-Origin", "*")
                    .AddHeader("Access-Control-Allow-Headers", "*");
            }

            string method = request.Method;
            var path = new App.Model.Proxy.PathModel(request.Path, request.Query);
            

            if (Params.UseOverrides)
            {
                // When UseOverrides is off, every request goes straight to the remote URL,
                // including the settings panel's built-in assets.
                App.Model.Config.ConfigOverrideModel? theOverride = this.GetOverride(method, path);
                if (theOverride != null)
                {
                    // The watcher records the path together with a flag showing whether an
                    // override answered it. Plain forwarded requests are recorded with false
                    // further down.
                    App.Service.Watcher.FileContentChangeWatcher.RegisterUrl(path.ToString(), true);
                    response.Merge(await ApplyOverride(theOverride, path));
                    this.LogProxyRequest(path.ToString(), theOverride);
                    return response;
                }
            }

            App.Service.Watcher.FileContentChangeWatcher.RegisterUrl(path.ToString(), false);

            App.Model.Proxy.PathModel url = path;
            if (url.StartsWith("/"))
            {
                url.Url = url.Url.Substring(1, url.Url.Length - 1);
            }

            // for response from json or html for example
            if (response.LocalHost != null && response.RemoteHost != null)
            {
                if (url.Url.Contains(response.LocalHost))
                {
                    url.Url = url.Url.Replace(response.LocalHost, response.RemoteHost);
                }

                // Every key is copied, with null values dropped, but the rebuilt collection is
                // used only if at least one value actually changed.
                var newQueryParams = new Dictionary<string, StringValues>();
                bool hasChanged = false;

                if (url.QueryParams != null)
                {
                    foreach ( var qp in url.QueryParams)
                    {
                        var newValues = new List<string>();
                        foreach (var value in qp.Value) {
                            if (value != null && response.LocalHost != null && response.RemoteHost != null)
                            {
                                var newValue = value;
                                if (value.Contains(response.LocalHost))
                                {
                                    hasChanged = true;
                                    newValue =  newValue.Replace(response.LocalHost, response.RemoteHost);
                                }

                                if (newValue != null) {
                                    newValues.Add(newValue);
                                }
                            }
                        }

                        newQueryParams.Add(qp.Key, newValues.ToArray());
                    }
                }

                if (hasChanged) {
                    url.QueryParams = new QueryCollection(newQueryParams);
                }
            }
            
            // Joins the forwarding base and the path without a slash between them; the path's
            // leading slash was removed above for this reason.
            url.Url = Params.Url + url.Url;

            var realResponse = await MakeRealRequest(url);
            response.Merge(realResponse);

            

            // Passing false logs the request under the PROXY group, which prints only the request
            // path.
            this.LogProxyRequest(path.ToString(), url.ToString(), false);

            return response;
        }

        public void AddHeaders(HttpRequestHeaders requestHeaders, Dictionary<string, StringValues> headers)
        {
            // Copies headers from Request itself; the dictionary argument is not read. The method
            // therefore depends on Request having been set by Handle or ProxyToUrl.
            foreach (KeyValuePair<string, StringValues> header in Request.Headers)
            {
                // Names starting with ":" are HTTP/2 pseudo-headers, which cannot be sent as
                // ordinary headers.
                if (HeadersNotAllowedToResend.Contains(header.Key.ToLower()) 
                    || header.Key.StartsWith(":"))
                {
                    continue;
                }

                var values = new List<string>();
                foreach (var value in header.Value) {
                    var currentValue = value;
                    if (currentValue != null)
                    {
                        // Rewrites references to the local host, such as Origin or Referer values,
                        // so they name the remote host. This only happens after Handle has matched
                        // a host and set both fields.
                        if (!string.IsNullOrEmpty(LocalHost) && !string.IsNullOrEmpty(RemoteHost))
                        {
                            currentValue = currentValue.Replace(LocalHost, RemoteHost);
                        }
                        

                        values.Add(currentValue);
                    }
                }

                // Multiple values are joined with "; ". A header the request collection will not
                // accept, such as a content header, makes Add throw; that header is dropped and
                // the rest are still copied.
                try
                {
                    requestHeaders.Add(header.Key, string.Join("; ", values));
                }
                catch (Exception)
                {
                }
            }
        }

        public async Task<HttpContent?> GetStringFormData()
        {
            // Handles only URL-encoded and JSON bodies; multipart bodies are left to
            // GetFileFormData, which SendRequestAsync tries first.
            var contentType = Request?.ContentType ?? string.Empty;
            if (!contentType.Contains("application/x-www-form-urlencoded")
                && !contentType.Contains("application/json"))
            {
                return null;
            }

            // Reads the entire request body as UTF-8. The body stream is consumed by this read.
            using var reader = new StreamReader(Request!.Body, global::System.Text.Encoding.UTF8);
            var rawBody = await reader.ReadToEndAsync();
            if (rawBody != null)
            {
                // Strips media-type parameters such as the charset. For example,
                // "application/json; charset=utf-8" becomes "application/json", and StringContent
                // then adds its own UTF-8 charset.
                var idx = contentType.IndexOf(";");
                if (idx != -1)
                {
                    contentType = contentType.Substring(0, idx);
                }

                if (string.IsNullOrWhiteSpace(contentType))
                {
                    contentType = "application/x-www-form-urlencoded";
                }

                return new StringContent(rawBody, global::System.Text.Encoding.UTF8, contentType);
            }

            return null;
        }
        
        public HttpContent? GetFileFormData()
        {
            var contentType = Request?.ContentType ?? string.Empty;
            // Non-multipart requests return null, so that the caller can fall back to
            // GetStringFormData.
            if (!contentType.Contains("multipart/form-data"))
            {
                return null;
            }

            if (Request?.Form?.Files != null)
            {
                var requestContent = new MultipartFormDataContent();
                // Every ordinary form field is copied, and a field with several values adds one
                // part per value under the same name.
                foreach (var field in Request.Form)
                {
                    foreach (var fieldValue in field.Value)
                    {
                        requestContent.Add(new StringContent(fieldValue ?? string.Empty), field.Key);
                    }
                }

                foreach (var formFile in Request.Form.Files)
                {
                    // Empty files are not forwarded. When a file's content type cannot be parsed,
                    // its part is sent without a Content-Type header.
                    if (formFile.Length > 0)
                    {
                        var stream = formFile.OpenReadStream();
                        var streamContent = new StreamContent(stream);
                        streamContent.Headers.ContentType = MediaTypeHeaderValue.TryParse(formFile.ContentType, out var mediaType) ? mediaType : null;
                        requestContent.Add(streamContent, formFile.Name, formFile.FileName);
                    }
                }

                return requestContent;
            }

            return null;
        }


        public async Task<App.Model.Response.ProxyResponse> SendRequestAsync(string url, global::System.Net.Http.HttpMethod method, string? groupName = null)
        {
            // Forwarding needs the incoming request for its body, its headers and the logging of
            // its method.
            if (Request == null)
            {
                throw new Exception();
            }
            var request = new HttpRequestMessage(method, url);

            // Ajout des données envoyées
            if (method == global::System.Net.Http.HttpMethod.Post || method == global::System.Net.Http.HttpMethod.Put || method == global::System.Net.Http.HttpMethod.Patch)
            {
                // A body is attached only for POST, PUT and PATCH. A multipart body is tried
                // first, then URL-encoded or JSON; any other content type is forwarded without a
                // body.
                var content = GetFileFormData();

                if (content == null)
                {
                    content = await GetStringFormData();
                }

                if (content != null)
                {
                    request.Content = content;
                } 
            }

            // Headers are added after the content, so content headers stay on request.Content and
            // the rest go onto the message.
            try {
                AddHeaders(request.Headers, new Dictionary<string, StringValues>(Request.Headers));
            } catch (Exception)
            {
                throw;
            }


            // The ShowHeadersInConsole configuration flag dumps the outgoing headers and then the
            // response headers around the send.
            if (Config.ShowHeadersInConsole)
            {
                Console.WriteLine($"\n-------------- REQUEST HEADERS [{method}] {url} --------------");
                foreach (var header in request.Headers)
                {
                    Console.WriteLine($"{header.Key}: {string.Join(", ", header.Value)}");
                }

                if (request.Content?.Headers != null)
                {
                    foreach (var contentHeader in request.Content.Headers)
                    {
                        Console.WriteLine($"{contentHeader.Key}: {string.Join(", ", contentHeader.Value)}");
                    }
                }
                Console.WriteLine($"------------------------------------------\n");
            }

            #pragma warning disable SYSLIB0014
            HttpResponseMessage? httpResponse = null;
            // HandleConnectionRefused always ends by throwing, so after this try block
            // httpResponse is known to be set, which the null-forgiving uses below depend on.
            try
            {
                httpResponse = await _httpClient.SendAsync(request);
            }
            catch (HttpRequestException exception)
            {
                this.HandleConnectionRefused(exception, groupName);
            }

            if (Config.ShowHeadersInConsole)
            {
                Console.WriteLine($"\n-------------- RESPONSE HEADERS [{(int)httpResponse!.StatusCode}] {url} --------------");
                foreach (var header in httpResponse.Headers)
                {
                    Console.WriteLine($"{header.Key}: {string.Join(", ", header.Value)}");
                }

                foreach (var contentHeader in httpResponse.Content.Headers)
                {
                    Console.WriteLine($"{contentHeader.Key}: {string.Join(", ", contentHeader.Value)}");
                }
                Console.WriteLine($"------------------------------------------\n");
            }

            // The body is kept as raw bytes and marked IsFile, so binary responses pass through
            // unchanged. Content headers are copied first, then message headers, into the
            // ProxyResponse.
            byte[] bytes = await httpResponse!.Content.ReadAsByteArrayAsync();
            var response = new App.Model.Response.ProxyResponse(bytes, null, (int)httpResponse.StatusCode) { IsFile = true };
            
            foreach (var header in httpResponse.Content.Headers)
            {
                response.AddHeader(header.Key, header.Value.ToArray());
            }

            foreach (KeyValuePair<string, IEnumerable<string>> responseHeader in httpResponse.Headers)
            {
                response.AddHeader(responseHeader.Key, responseHeader.Value.ToArray());
            }

            return response;
        }

        public async Task<App.Model.Response.ProxyResponse> MakeRealRequest(string url, string? groupName = null)
        {
            // Wraps the string in a PathModel and delegates to the PathModel overload.
            var response = await MakeRealRequest(new App.Model.Proxy.PathModel(url), groupName);
            return response;
        }
        
        public async Task<App.Model.Response.ProxyResponse> MakeRealRequest(App.Model.Proxy.PathModel url, string? groupName = null)
        {
            // Reuses the incoming request's method, so URL, INJECT and MERGE overrides fetch their
            // sources with the same verb and body the client sent.
            var response = await SendRequestAsync(url.ToString(), Request.Method.ToHttpMethod(), groupName);
            return response;
        }

        /// <summary>
        /// Forwards to an explicit target URL without host matching, override lookup or Init. CORS
        /// headers are always added here, and HTML responses are rewritten so their root-relative
        /// links stay under the proxy path.
        /// </summary>
        public async Task<App.Model.Response.ProxyResponse?> ProxyToUrl(HttpRequest request, string targetUrl)
        {
            Request = request;

            // Params is filled only if nothing has set it yet; otherwise the values from the last
            // Init are kept.
            if (Params == null)
            {
                Params = this.ReadParameters();
            }

            var response = new App.Model.Response.ProxyResponse() { LocalHost = request.Host.Value };

            response
                .AddHeader("Access-Control-Allow-Origin", "*")
                .AddHeader("Access-Control-Allow-Headers", "*");
            try
            {
                var realResponse = await SendRequestAsync(targetUrl, Request.Method.ToHttpMethod());
                response.Merge(realResponse);

                // Only a non-empty HTML body is rewritten; any other content type is returned
                // exactly as it was received.
                if (IsHtmlContent(realResponse) && !string.IsNullOrEmpty(realResponse.GetContent()))
                {
                    var html = realResponse.GetContent();
                    var rewrittenHtml = RewriteHtmlForProxy(html!, request, targetUrl);
                    response.SetContent(rewrittenHtml);
                }
            }
            catch (HttpRequestException exception)
            {
                this.HandleConnectionRefused(exception);
            }

            return response;
        }

        /// <summary>
        /// The header name is matched ignoring case, and only its first value is checked for
        /// "text/html".
        /// </summary>
        private bool IsHtmlContent(App.Model.Response.ProxyResponse response)
        {
            if (response.Headers == null)
                return false;

            var contentTypeHeader = response.Headers.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase));
            if (contentTypeHeader.Key == null)
                return false;
            
            var contentType = contentTypeHeader.Value.FirstOrDefault();
            return contentType?.Contains("text/html") == true;
        }

        /// <summary>
        /// Points root-relative links at the proxy path for the target's scheme and port. A base
        /// tag is inserted right after the opening head tag so relative links resolve the same way.
        /// </summary>
        private string RewriteHtmlForProxy(string html, HttpRequest request, string targetUrl)
        {
            // Parse the target URL to determine port and scheme - some html url are relating to absolute domain
            var targetUri = new Uri(targetUrl);
            var port = targetUri.Port;
            var scheme = targetUri.Scheme;
            var localProxyPath = $"/{scheme}/{port}/";
            
            // Replace URLs that start with / with the path of the proxy
            html = html.Replace("src=\"/", $"src=\"{localProxyPath}");
            html = html.Replace("href=\"/", $"href=\"{localProxyPath}");
            html = html.Replace("src='/", $"src='{localProxyPath}");
            html = html.Replace("href='/", $"href='{localProxyPath}");

            // Inject base tag to handle relative URLs that aren't covered by absolute path replacement
            string baseTag = $"<base href=\"{localProxyPath}\">";
            // The head tag is matched case-sensitively, and only the first "<head " occurrence is
            // used. Without either form, no base tag is added.
            if (html.Contains("<head>"))
            {
                html = html.Replace("<head>", $"<head>\n  {baseTag}");
            }
            else if (html.Contains("<head "))
            {
                // Handle case where head tag has attributes
                int headEndIndex = html.IndexOf('>', html.IndexOf("<head "));
                // Inserts the tag after the ">" that closes the head tag, so the tag's own
                // attributes stay intact.
                if (headEndIndex != -1)
                {
                    html = html.Insert(headEndIndex + 1, $"\n  {baseTag}");
                }
            }

            return html;
        }

        /// <summary>
        /// Builds the reply for a matched rule according to its Type. An unknown Type leaves the
        /// response empty. Header entries from Data and then from Headers are added in every case.
        /// </summary>
        public async Task<App.Model.Response.ProxyResponse> ApplyOverride(App.Model.Config.ConfigOverrideModel theOverride, App.Model.Proxy.PathModel requestedPath)
        {
            var response = new App.Model.Response.ProxyResponse();

            byte[]? bytes = null;
            string? file = null;
            // ${SOURCE_ROOT} is expanded once here for the FILE, CONTENT and URL cases; MERGE
            // reads its own Value and Data entries.
            string value = ProxyService.GetCurrentValue(theOverride.Value);

            switch (theOverride.Type)
            {
                case "INJECT":
                    string path = requestedPath.ToString();
                    if (this.Params.Url.EndsWith('/'))
                    {
                        path = path.Substring(1, path.Length-1);
                    }

                    path = this.Params.Url + path;

                    response = await this.MakeRealRequest(path, theOverride.GroupName);

                    // Each entry inserts its Value into the current content, so later entries see
                    // the text produced by earlier insertions.
                    foreach (var data in theOverride.Data)
                    {
                        string before = string.Empty;
                        string after = string.Empty;
                        string full = string.Empty;
                        int idx = -1;

                        switch (data.Type)
                        {
                            case "start":
                                after = response.GetContent();
                                break;
                            // With "<html><head><title>", the first "<head>" is found at index 6
                            // and its closing ">" at 11, so the split falls after "<html><head>".
                            // If no head tag is found, before stays empty and the value is
                            // prepended.
                            case "head-start":
                                full = response.GetContent();
                                idx = ProxyService.IndexOfAny(full, "<head>", "<head ", "<head\n");
                                after = full;
                                if (idx != -1)
                                {
                                    idx = full.IndexOf(">", idx);
                                    if (idx != -1)
                                    {
                                        idx++;
                                        before = full.Substring(0, idx);
                                        after = full.Substring(idx, full.Length - idx);
                                    }
                                }
                                break;
                            case "head-end":
                                full = response.GetContent();
                                // The value is placed immediately before "</head>". Without a
                                // closing head tag, it is prepended to the whole content.
                                idx = ProxyService.IndexOfAny(full, "</head>");
                                after = full;
                                if (idx != -1)
                                {
                                    before = full.Substring(0, idx);
                                    after = full.Substring(idx, full.Length - idx);
                                }
                                break;
                            case "body-start":
                                full = response.GetContent();
                                idx = ProxyService.IndexOfAny(full, "<body>", "<body ", "<body\n");
                                after = full;
                                if (idx != -1)
                                {
                                    idx = full.IndexOf(">", idx);
                                    if (idx != -1)
                                    {
                                        idx++;
                                        before = full.Substring(0, idx);
                                        after = full.Substring(idx, full.Length - idx);
                                    }
                                }
                                break;
                            case "body-end":
                                full = response.GetContent();
                                idx = ProxyService.IndexOfAny(full, "</body>");
                                after = full;
                                if (idx != -1)
                                {
                                    before = full.Substring(0, idx);
                                    after = full.Substring(idx, full.Length - idx);
                                }
                                break;
                            // Appends the value to the end of the content.
                            case "end":
                                before = response.GetContent();
                                break;
                            // Unrecognised entry types, including HEADER, skip the content update
                            // here; HEADER entries are handled after the switch.
                            default:
                                continue;
                        }

                        response.SetContent(before + data.Value + after);
                    }
                    break;
                // The file is looked up from the working directory with FindFile. If nothing is
                // found or read, the response body is left unset.
                case "FILE":
                    string currentDir = Directory.GetCurrentDirectory();
                    file = _fileSystemService.FindFile(currentDir, value);
                    if (file != null)
                    {
                        bytes = await this._fileSystemService.ReadFileByBytes(file);
                    }

                    if (bytes != null)
                    {
                        response.Content = bytes;
                    }
                    break;
                // Collects each source's bytes in order and then joins them according to the
                // rule's Value. Sources that fail are simply left out, and the response is newly
                // built, so no upstream headers are kept.
                case "MERGE":
                    var contents = new List<byte[]>();
                    foreach (var data in theOverride.Data)
                    {
                        switch (data.Type)
                        {
                            case "URL":
                                // "/api/a" becomes Params.Url plus "api/a". Then $targetUrl
                                // becomes Params.Url, and $targetQueryParams becomes "key=value"
                                // pairs joined by "&", where several values of one key appear
                                // comma-separated.
                                string url = ProxyService.GetCurrentValue(data.Value);
                                if (url.StartsWith("/"))
                                {
                                    url = this.Params.Url + url.Substring(1, url.Length - 1);
                                }

                                url = url.Replace("$targetUrl", this.Params.Url);
                                if (requestedPath.QueryParams != null)
                                {
                                    var queryparams = requestedPath.QueryParams.Select(qp => $"{qp.Key}={qp.Value}");
                                    url = url.Replace("$targetQueryParams", String.Join("&", queryparams));
                                }

                                var output = await this.MakeRealRequest(url, theOverride.GroupName);
                                // Only responses with status 200 contribute; failed fetches are
                                // omitted from the merge.
                                if (output.StatusCode == 200)
                                {
                                    bytes = output.Content;
                                    contents.Add(output.Content);
                                }
                                break;
                            case "FILE":
                                file = this._fileSystemService.FindFile(Directory.GetCurrentDirectory(), ProxyService.GetCurrentValue(data.Value));
                                if (file == null) break;

                                byte[]? contentOut = await this._fileSystemService.ReadFileByBytes(file);
                                if (contentOut == null) break;
                                contents.Add(contentOut);
                                break;
                            case "CONTENT":
                                contents.Add(Encoding.UTF8.GetBytes(data.Value));
                                break;
                        }
                    }

                    // The rule's raw Value chooses the merge mode, "JSON" or "TEXT".
                    response = this.MergeContent(theOverride.Value, contents);
                    break;
                case "CONTENT":
                    response.SetContent(value);
                    break;
                // The target URL is used exactly as configured; no leading-slash handling or
                // placeholder substitution is applied, unlike MERGE.
                case "URL":
                    response = await this.MakeRealRequest(value, theOverride.GroupName);
                    break;
            }

            // The Data type is compared after upper-casing, so "header" also matches. Saved
            // configurations move these entries into Headers through
            // UpdateHeadersInOverrideConfiguration.
            foreach (var data in theOverride.Data)
            {
                if (data.Type.ToUpper() == "HEADER")
                {
                    response.AddHeader(data.Value);
                }
            }
            foreach (var header in theOverride.Headers)
            {
                response.AddHeader(header.Key, header.Value);
            }
            
            return response;
        }

        /// <summary>
        /// Returns the index of the first candidate in argument order that occurs anywhere in the
        /// text, not the earliest position among all candidates. The comparison uses the current
        /// culture and ignores case.
        /// </summary>
        private static int IndexOfAny(string text, params string[] values)
        {
            foreach(string value in values)
            {
                int idx = text.IndexOf(value, StringComparison.CurrentCultureIgnoreCase);
                if (idx != -1)
                {
                    return idx;
                }
            }

            return -1;
        }

        /// <summary>
        /// JSON mode merges the documents one after another into an accumulator that starts as
        /// "{}". TEXT mode concatenates the bytes. Any other type, or an empty JSON list, yields a
        /// response with a null body.
        /// </summary>
        private App.Model.Response.ProxyResponse MergeContent(string type, IEnumerable<byte[]> contents)
        {
            byte[]? result = null;

            switch (type)
            {
                case "JSON":
                    foreach (var content in contents)
                    {
                        var resultText = result == null ? null : Encoding.UTF8.GetString(result);
                        var contentText = Encoding.UTF8.GetString(content);
                        // Invalid JSON in any part makes JsonNode.Parse throw, which aborts the
                        // whole merge.
                        var from = JsonNode.Parse(resultText ?? "{}");
                        var to = JsonNode.Parse(contentText);
                        string? resultTxt = null;
                        if (from != null && to != null)
                        {
                            from = from.Merge(to);
                            resultTxt = from
                                .ToJsonString(new JsonSerializerOptions { 
                                    WriteIndented = true
                                });
                        }
                        else if (from == null && to == null)
                        {
                            resultTxt = string.Empty;
                        }
                        else if (to != null)
                        {
                            resultTxt = to
                                .ToJsonString(new JsonSerializerOptions {
                                    WriteIndented = true
                                });
                        }
                        
                        if (resultTxt != null)
                        {
                            result = Encoding.UTF8.GetBytes(resultTxt);
                        }
                    }
                    break;
                case "TEXT":
                    // The parts are separated by a single "\n" without a trailing newline, so the
                    // parts "a", "b" and "c" become "a\nb\nc".
                    var newLine = Encoding.UTF8.GetBytes("\n");
                    var list = new List<byte>();
                    var shouldSplitLine = false;
                    foreach (var content in contents)
                    {
                        if (shouldSplitLine){
                            list.AddRange(newLine);
                        }

                        list.AddRange(content);
                        shouldSplitLine = true;
                    }
                    result = list.ToArray();
                    break;
            }

            return new App.Model.Response.ProxyResponse(result);
        }

        /// <summary>
        /// Always throws. Errors other than a refused connection are rethrown, and a refused
        /// connection is reported to the WebSocket clients before a new exception naming the
        /// application is raised.
        /// </summary>
        private void HandleConnectionRefused(HttpRequestException exception, string? groupName = null)
        {
            if (!exception.Message.StartsWith("Connection refused"))
            {
                throw exception;
            }

            // Takes the text between the first pair of parentheses, so "Connection refused
            // (localhost:4200)" yields "localhost:4200".
            var start = exception.Message.IndexOf("(") + 1;
            var end = exception.Message.IndexOf(")", start);
            string address = exception.Message[start..end];

            var (groupNameFound, appName) = FindGroupAndAppByGroupName(groupName);

            WebSocketService.EmitApplicationUnavailable(groupNameFound, appName, address);
            // The name shown prefers the related app, then the group, then the raw address.
            string title = appName ?? groupNameFound ?? address;
            throw new Exception($"App {title} not working");
        }
        
        /// <summary>
        /// Finds the group by Name or Id, then the first app whose RelatedGroup names that group by
        /// either Id or Name. An unknown group name comes back as given, without an app.
        /// </summary>
        private (string? groupName, string? appName) FindGroupAndAppByGroupName(string? groupName)
        {
            if (string.IsNullOrEmpty(groupName))
            {
                return (null, null);
            }
            
            var group = Config.Groups.FirstOrDefault(g => g.Name == groupName || g.Id == groupName);
            if (group == null)
            {
                return (groupName, null);
            }
            
            var relatedApp = Config.Apps.FirstOrDefault(a => a.RelatedGroup != null && (a.RelatedGroup == group.Id || a.RelatedGroup == group.Name));
            return (group.Name ?? group.Id, relatedApp?.Name);
        }

        /// <summary>
        /// Prints the group and path, then a description of the source. Only FILE and URL rules
        /// show their expanded value; the other types print a placeholder label.
        /// </summary>
        private void LogProxyRequest(string requestPath, App.Model.Config.ConfigOverrideModel theOverride)
        {
            var groupName = theOverride.GroupName ?? "CUSTOM";
            var requestedUrl = theOverride.Type switch
            {
                "FILE" => GetCurrentValue(theOverride.Value),
                "URL" => GetCurrentValue(theOverride.Value),
                "CONTENT" => "[inline content]",
                "INJECT" => $"[inject from {this.Params.Url}]",
                "MERGE" => "[merged content]",
                _ => theOverride.Value
            };

            if (!GroupToSkipHeader.Contains(groupName))
            {
                Console.WriteLine($"[ {groupName} ] {requestPath}");
            }
            
            if (!GroupToSkipUrl.Contains(groupName))
            {
                Console.WriteLine($"    {requestedUrl}");
            }
        }
        
        /// <summary>
        /// Chooses between the CUSTOM and PROXY labels; the skip lists then decide which of the two
        /// lines get printed.
        /// </summary>
        private void LogProxyRequest(string requestPath, string targetUrl, bool isCustom)
        {
            var groupName = (isCustom) ? "CUSTOM" : "PROXY";
            if (!GroupToSkipHeader.Contains(groupName))
            {
                Console.WriteLine($"[ {groupName} ] {requestPath}");
            }
        
            if (!GroupToSkipUrl.Contains(groupName))
            {
                Console.WriteLine($"    {targetUrl}");
            }
        }

        /// <summary>
        /// The newest write time of the two files decides whether to reload. A missing user file
        /// counts as DateTime.MinValue, so the base file's time alone decides, and an unchanged
        /// pair reuses the cached object.
        /// </summary>
        private void LoadConfiguration(string configFile)
        {
            var (baseConfigFile, userConfigFile) = FindConfigurationPaths(configFile);

            var lastBaseConfigFileChange = File.GetLastWriteTimeUtc(baseConfigFile);
            var lastUserConfigFileChange = File.Exists(userConfigFile) 
                ? File.GetLastWriteTimeUtc(userConfigFile) 
                : DateTime.MinValue;
                
            var lastChange = lastBaseConfigFileChange > lastUserConfigFileChange 
                ? lastBaseConfigFileChange 
                : lastUserConfigFileChange;

            if (Configuration != null && Configuration.LastChange == lastChange)
            {
                this.Config = Configuration;
                return;
            }

            // The asynchronous reads are waited on synchronously, because this method also runs
            // from the constructor and from Init.
            var baseConfig = _fileSystemService.ReadYaml<App.Model.Config.ConfigModel>(baseConfigFile).GetAwaiter().GetResult();
            App.Model.Config.ConfigModel? userConfig = null;
            
            if (File.Exists(userConfigFile))
            {
                userConfig = _fileSystemService.ReadYaml<App.Model.Config.ConfigModel>(userConfigFile).GetAwaiter().GetResult();
            }

            // The user file's values are merged over the base. The merged result is then given
            // group ids, checked for duplicate ids, stamped and cached.
            this.Config = _configurationMergerService.MergeConfigurations(baseConfig, userConfig);
            EnsureGroupIds(this.Config);
            ValidateUniqueIds(this.Config);
            this.Config.LastChange = lastChange;
            Configuration = Config;
        }

        /// <summary>
        /// Writes only the partial dictionary that GenerateUserConfigFromChanges produced.
        /// </summary>
        private async Task SaveUserConfiguration(string userPath, Dictionary<string, object> userPartialConfig)
        {
            await _fileSystemService.WriteYaml(userPath, userPartialConfig, false);
        }

        /// <summary>
        /// Writes the whole cached configuration rather than a diff. For the user file path, the
        /// directory is chosen first: the external directory when one is configured, created if
        /// needed, otherwise the base file's directory.
        /// </summary>
        private async Task<App.Model.Config.ConfigModel> SaveConfiguration(string configFile)
        {
            string? path;
            if (configFile == _userConfigFilePath)
            {
                // For user config files, allow saving a new file if it doesn't exist
                var userConfigDir = _commandLineService.GetUserConfigDirectory();
                
                if (!string.IsNullOrEmpty(userConfigDir))
                {
                    Directory.CreateDirectory(userConfigDir);
                    path = Path.Combine(userConfigDir, Path.GetFileName(_userConfigFilePath));
                }
                else
                {
                    // In default mode, try to determine the user config location relative to base config
                    var baseConfigPath = FindConfigurationPath(_configFilePath);
                    if (baseConfigPath == null)
                    {
                        throw new global::System.Exception($"Cannot find base configuration file to determine user config location");
                    }
                    // Save alongside the base configuration file
                    var baseConfigDir = Path.GetDirectoryName(baseConfigPath);
                    if (baseConfigDir == null)
                    {
                        throw new global::System.Exception($"Cannot determine directory of base configuration file");
                    }
                    path = Path.Combine(baseConfigDir, Path.GetFileName(_userConfigFilePath));
                }
            }
            else
            {
                path = FindConfigurationPath(configFile);
                if (path == null)
                {
                    throw new global::System.Exception($"Cannot find configuration file: {configFile}");
                }
            }

            // Header entries held in Data are normalised into Headers before writing, and
            // LastChange is set to the current UTC time.
            UpdateHeadersInConfiguration();
            Configuration.LastChange = DateTime.UtcNow;
            await _fileSystemService.WriteYaml(path, Configuration, false);
            return Configuration;
        }


        /// <summary>
        /// Walks up from the working directory until the relative path exists. For example,
        /// starting in /a/b/c with the file at /a/data/configuration.yml, it checks /a/b/c and /a/b
        /// first. Reaching the file system root without a match throws.
        /// </summary>
        private (string baseConfigFile, string userConfigFile) FindConfigurationPaths(string configFile)
        {
            // Check for user configuration directory first
            var userConfigDir = _commandLineService.GetUserConfigDirectory();
            string dir = Directory.GetCurrentDirectory();
            string path = Path.Combine(dir, configFile);
            
            while ((File.Exists(path) == false)) {
                var newDir = Path.GetDirectoryName(dir);
                if (newDir == null) {
                    throw new global::System.Exception($"Configuration file {configFile} not found");
                }

                dir = newDir;
                path = Path.Combine(dir, configFile);
            }
            
            // File is the base config
            string baseConfigFile = path;
            
            // User config file: either external path or default data/ directory
            string userConfigFile;
            // In default mode the user file sits next to the base file, in the same data folder,
            // because dir is the directory where the search stopped.
            if (!string.IsNullOrEmpty(userConfigDir))
            {
                userConfigFile = Path.Combine(userConfigDir, Path.GetFileName(_userConfigFilePath));
            }
            else
            {
                userConfigFile = Path.Combine(dir, _userConfigFilePath); // default mode
            }
            
            return (baseConfigFile, userConfigFile);
        }

        /// <summary>
        /// FindConfigurationPaths returns only once the base file exists, so null comes back only
        /// if the file disappears between the two checks.
        /// </summary>
        private string? FindConfigurationPath(string configFileName)
        {
            var (baseConfigFile, userConfigFile) = FindConfigurationPaths(configFileName);
            
            if (File.Exists(baseConfigFile))
            {
                return baseConfigFile;
            }
            
            return null;
        }

        /// <summary>
        /// Assigns a new GUID to each group whose Id is null or empty. Existing ids are kept
        /// unchanged.
        /// </summary>
        private void EnsureGroupIds(App.Model.Config.ConfigModel config)
        {
            foreach (var group in config.Groups)
            {
                if (string.IsNullOrEmpty(group.Id))
                {
                    group.Id = Guid.NewGuid().ToString();
                }
            }
        }

        /// <summary>
        /// Group ids, app ids and global override ids must be unique across the whole
        /// configuration; override ids only within their group, and launcher ids only within their
        /// app. The first duplicate found throws.
        /// </summary>
        private void ValidateUniqueIds(App.Model.Config.ConfigModel config)
        {
            var groupIds = new HashSet<string>();
            
            // Check group IDs
            foreach (var group in config.Groups)
            {
                if (!groupIds.Add(group.Id))
                {
                    throw new global::System.Exception($"Duplicate group ID found: {group.Id}");
                }
                
                // Check override IDs within each group
                var overrideIds = new HashSet<string>();
                foreach (var @override in group.Overrides)
                {
                    if (!overrideIds.Add(@override.Id))
                    {
                        throw new global::System.Exception($"Duplicate override ID found in group '{group.Name}': {@override.Id}");
                    }
                }
            }
            
            // Check app IDs
            var appIds = new HashSet<string>();
            foreach (var app in config.Apps)
            {
                if (!appIds.Add(app.Id))
                {
                    throw new global::System.Exception($"Duplicate app ID found: {app.Id}");
                }
                
                // Check launcher IDs within each app
                var launcherIds = new HashSet<string>();
                foreach (var launcher in app.Launchers)
                {
                    if (!launcherIds.Add(launcher.Id))
                    {
                        throw new global::System.Exception($"Duplicate launcher ID found in app '{app.Name}': {launcher.Id}");
                    }
                }
            }
            
            // Check global override IDs
            var globalOverrideIds = new HashSet<string>();
            foreach (var @override in config.Overrides)
            {
                if (!globalOverrideIds.Add(@override.Id))
                {
                    throw new global::System.Exception($"Duplicate global override ID found: {@override.Id}");
                }
            }
        }

        /// <summary>
        /// Normalises the cached configuration in place for saving: blank host domains are dropped,
        /// and HEADER data entries are converted into headers for global, host and group overrides.
        /// </summary>
        private void UpdateHeadersInConfiguration()
        {
            Configuration.Overrides = this.UpdateHeadersInOverrideConfiguration(Configuration.Overrides);

            var hosts = new List<App.Model.Config.ConfigHostModel>();
            foreach (App.Model.Config.ConfigHostModel current in Configuration.Settings.Hosts)
            {
                // The Where filter runs lazily, so the blank domains are removed at the moment the
                // list is next enumerated.
                current.Domains = current.Domains.Where(d => !string.IsNullOrWhiteSpace(d));
                if (current.Overrides != null)
                {
                    current.Overrides = this.UpdateHeadersInOverrideConfiguration(current.Overrides);
                }

                hosts.Add(current);
            }
            Configuration.Settings.Hosts = hosts;

            var groups = new List<App.Model.Config.ConfigGroupModel>();
            foreach (App.Model.Config.ConfigGroupModel group in Configuration.Groups)
            {
                if (group.Overrides != null)
                {
                    group.Overrides = this.UpdateHeadersInOverrideConfiguration(group.Overrides);
                }
                groups.Add(group);
            }
            Configuration.Groups = groups;
        }

        /// <summary>
        /// A lazy iterator, so the changes happen each time the result is enumerated. Repeating the
        /// enumeration is harmless, because converted entries have already moved out of Data and
        /// stay in Headers.
        /// </summary>
        private IEnumerable<App.Model.Config.ConfigOverrideModel> UpdateHeadersInOverrideConfiguration(IEnumerable<App.Model.Config.ConfigOverrideModel> overrides)
        {
            foreach (var theOverride in overrides)
            {
                var data = new List<App.Model.Config.ConfigOverrideDataModel>();
                var headers = new List<App.Model.Config.ConfigOverrideHeaderModel>();
                if (theOverride.Headers != null)
                {
                    foreach (App.Model.Config.ConfigOverrideHeaderModel header in theOverride.Headers)
                    {
                        headers.Add(header);
                    }
                }

                if (theOverride.Data != null)
                {
                    foreach (App.Model.Config.ConfigOverrideDataModel current in theOverride.Data)
                    {
                        if (current.Type.Equals("HEADER", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Splits at the first colon and trims both sides, so "X-Test: a:b"
                            // becomes the key "X-Test" with the value "a:b". A HEADER entry
                            // without a colon is dropped entirely.
                            int idx = current.Value.IndexOf(":");
                            if (idx != -1)
                            {
                                string key = current.Value.Substring(0, idx).Trim();
                                string value = current.Value.Substring(idx + 1, current.Value.Length - (idx + 1)).Trim();
                                headers.Add(new App.Model.Config.ConfigOverrideHeaderModel(key, value));
                            }
                        }
                        else
                        {
                            data.Add(current);
                        }
                    }
                }

                theOverride.Headers = headers;
                theOverride.Data = data;
                yield return theOverride;
            }
        }

        /// <summary>
        /// Returns a new default settings object on every call, which Init then fills from the
        /// configuration defaults.
        /// </summary>
        private App.Model.Config.ConfigSettingsDefaultModel ReadParameters()
        {
            var paramsObject = new App.Model.Config.ConfigSettingsDefaultModel();
            return paramsObject;
        }
        /// <summary>
        /// Expands ${SOURCE_ROOT} from the environment. With SOURCE_ROOT set to /src,
        /// "${SOURCE_ROOT}/dist/app.js" becomes "/src/dist/app.js", and text without the
        /// placeholder is returned unchanged.
        /// </summary>
        public static string GetCurrentValue(string? value)
        {
            if (!value!.Contains("${SOURCE_ROOT}"))
            {
                return value;
            }

            string? sourceRoot = Environment
                .GetEnvironmentVariable("SOURCE_ROOT");

            // A value that uses the placeholder fails loudly when the variable is missing or
            // empty, instead of producing a broken path.
            if (string.IsNullOrEmpty(sourceRoot))
            {
                throw new App.Core.Exceptions.EnvironmentVariableNotSetException(
                    "SOURCE_ROOT"
                );
            }

            // Replace dynamic content
            value = value.Replace(
                "${SOURCE_ROOT}",
                sourceRoot
            );

            return value;
        }

        // Config backup methods
        public List<string> GetConfigBackups()
        {
            // Backups live in the same directory as the user configuration file: the external
            // directory when one is set, otherwise the folder of the default user file.
            var userConfigDir = _commandLineService.GetUserConfigDirectory();
            string? configDir;
            
            if (!string.IsNullOrEmpty(userConfigDir))
            {
                // External config mode
                configDir = userConfigDir;
            }
            else
            {
                // Default mode - get user config path from base config location
                var (_, userConfigPath) = FindConfigurationPaths(_configFilePath);
                configDir = Path.GetDirectoryName(userConfigPath) ?? Directory.GetCurrentDirectory();
            }
            
            if (!Directory.Exists(configDir))
            {
                return new List<string>();
            }
            
            // The timestamp format yyyy-MM-dd-HH-mm-ss sorts the same way alphabetically and
            // chronologically, so descending order lists the newest backup first.
            var backupFiles = Directory.GetFiles(configDir, "configuration.user-*.yml")
                .Select(Path.GetFileName)
                .Where(f => f != null)
                .Cast<string>()
                .OrderByDescending(f => f)
                .ToList();
                
            return backupFiles;
        }

        /// <summary>
        /// Copies the current user file to a timestamped name when that file exists. Two backups
        /// made within the same second share a name, and the second overwrites the first.
        /// </summary>
        public void CreateConfigBackup()
        {
            var userConfigDir = _commandLineService.GetUserConfigDirectory();
            string? configDir;
            
            if (!string.IsNullOrEmpty(userConfigDir))
            {
                // External config mode
                configDir = userConfigDir;
            }
            else
            {
                // Default mode - get user config path from base config location
                var (_, userConfigPath) = FindConfigurationPaths(_configFilePath);
                configDir = Path.GetDirectoryName(userConfigPath) ?? Directory.GetCurrentDirectory();
            }
            
            var currentConfigFile = Path.Combine(configDir, Path.GetFileName(_userConfigFilePath));
            
            if (File.Exists(currentConfigFile))
            {
                // Uses local time, so the names reflect the machine's clock rather than UTC.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                var backupFileName = $"configuration.user-{timestamp}.yml";
                var backupFilePath = Path.Combine(configDir, backupFileName);
                
                File.Copy(currentConfigFile, backupFilePath, true);
            }
        }

        /// <summary>
        /// Restores a backup by first moving the current user file aside and then copying the
        /// backup into its place. The configuration is reloaded afterwards, and the returned task
        /// is already complete.
        /// </summary>
        public Task<App.Model.Config.ConfigModel> RestoreConfigBackup(string backupFileName)
        {
            var userConfigDir = _commandLineService.GetUserConfigDirectory();
            string? configDir;
            
            if (!string.IsNullOrEmpty(userConfigDir))
            {
                // External config mode
                configDir = userConfigDir;
            }
            else
            {
                // Default mode - get user config path from base config location
                var (_, userConfigPath) = FindConfigurationPaths(_configFilePath);
                configDir = Path.GetDirectoryName(userConfigPath) ?? Directory.GetCurrentDirectory();
            }
            
            // Only the file-name part of the argument is used, so the backup is always looked up
            // inside configDir.
            var backupFilePath = Path.Combine(configDir, Path.GetFileName(backupFileName));
            
            if (!File.Exists(backupFilePath))
            {
                throw new FileNotFoundException($"Backup file not found: {backupFileName}");
            }
            
            var currentConfigFile = Path.Combine(configDir, Path.GetFileName(_userConfigFilePath));
            
            // Create backup of current config before restoring
            if (File.Exists(currentConfigFile))
            {
                // The file that gets replaced becomes a timestamped backup itself, so it appears
                // in GetConfigBackups and can be restored later.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                var tempBackupFileName = $"configuration.user-{timestamp}.yml";
                var tempBackupFilePath = Path.Combine(configDir, tempBackupFileName);
                File.Move(currentConfigFile, tempBackupFilePath, true);
            }
            
            // Copy backup to current config
            File.Copy(backupFilePath, currentConfigFile, true);
            
            // Reload configuration
            LoadConfiguration(_configFilePath);
            
            // The copy changes the user file's write time, so the LoadConfiguration call just
            // above reloads from disk, and the configuration returned here is the restored one.
            return Task.FromResult(Config);
        }
    }
}
