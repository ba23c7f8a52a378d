using App.Core.Attributes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace App.Model.Proxy;

public class PathModel
{
    public string Url { get; set; }
    public IQueryCollection? QueryParams { get; set; }

    public PathModel(PathString path, IQueryCollection query)
    {
        Url = path.Value ?? string.Empty;
        QueryParams = query;
    }

    [YamlConstructor]
    public PathModel(string path)
    {
        var queryIndex = path.IndexOf('?');
        // Regex paths starting with "~" keep "?" as part of the pattern. Otherwise, "/a?x=1" gives
        // Url "/a" and query x=1.
        if (path.StartsWith('~') || queryIndex == -1)
        {
            Url = path;
            return;
        }

        Url = path[..queryIndex];
        QueryParams = new QueryCollection(QueryHelpers.ParseQuery(path[queryIndex..]));
    }

    public static implicit operator PathModel(string path) => new(path);

    public bool StartsWith(string value) => Url.StartsWith(value);

    /// <summary>
    /// The query is appended only when it has entries, so an empty query prints as the bare Url.
    /// </summary>
    public override string ToString() =>
        QueryParams is { Count: > 0 } ? Url + QueryString.Create(QueryParams) : Url;
}
