namespace App.Model.Config;

public class ConfigSettingsDefaultModel
{
    /// <summary>
    /// Port 0 means unset, and Init then uses the request port.
    /// </summary>
    public int Port { get; set; }
    public string? Protocol { get; set; }
    public string? Host { get; set; }
    public string? Url { get; set; }
    public bool Cors { get; set; }
    public bool UseOverrides { get; set; }
}
