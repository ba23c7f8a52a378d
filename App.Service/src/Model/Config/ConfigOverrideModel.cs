using System.Text.RegularExpressions;
using App.Model.Proxy;
using YamlDotNet.Serialization;

namespace App.Model.Config;

public class ConfigOverrideModel
{
    public string Id { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Filled from strings through PathModel's implicit conversion.
    /// </summary>
    public PathModel Path { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public List<ConfigOverrideHeaderModel> Headers { get; set; } = [];
    public List<ConfigOverrideDataModel> Data { get; set; } = [];

    [YamlIgnore]
    public string? GroupName { get; set; }

    /// <summary>
    /// The method matches case-insensitively. A Path starting with "~" is a regex, without the "~",
    /// run against the request path including its query.
    /// </summary>
    public ConfigOverrideModel? IsMatch(string method, PathModel path)
    {
        if (!Method.Equals(method, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!Path.StartsWith("~"))
        {
            // A plain path without a query compares only Url, so the request's query parameters
            // are ignored.
            var isEqual = Path.QueryParams == null ? Path.Url == path.Url : Path.ToString() == path.ToString();
            return isEqual ? this : null;
        }

        var match = Regex.Match(path.ToString(), Path.Url[1..]);
        if (!match.Success)
        {
            return null;
        }

        var matched = (ConfigOverrideModel)MemberwiseClone();
        // Replacements happen on a copy, highest group first, so $1 does not consume part of $10.
        for (var i = match.Groups.Count - 1; i > 0; i--)
        {
            matched.Value = matched.Value.Replace($"${i}", match.Groups[i].Value);
        }

        return matched;
    }
}
