namespace App.Model.Config;

public class ConfigHostModel
{
    public string Host { get; set; } = string.Empty;
    public IEnumerable<string> Domains { get; set; } = [];
    public IEnumerable<ConfigOverrideModel> Overrides { get; set; } = [];

    /// <summary>
    /// Exact, case-sensitive domain match that returns this host or null.
    /// </summary>
    public ConfigHostModel? Match(string domain) => Domains.Contains(domain) ? this : null;
}
