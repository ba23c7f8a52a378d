namespace App.Model.Config;

public class ConfigModel
{
    public ConfigSettingsModel Settings { get; set; } = null!;
    public IEnumerable<ConfigOverrideModel> Overrides { get; set; } = [];
    public List<ConfigGroupModel> Groups { get; set; } = [];
    public List<ConfigAppModel> Apps { get; set; } = [];
    public bool ShowHeadersInConsole { get; set; }
    /// <summary>
    /// Set from the file write times on load. It is skipped by the diff, so Save never stores it.
    /// </summary>
    public DateTime LastChange { get; set; }
}
