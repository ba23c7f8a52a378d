namespace App.Model.Config;

public class ConfigOverrideDataModel
{
    /// <summary>
    /// Type selects the role of Value, such as HEADER, URL, FILE, CONTENT or an INJECT position.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
