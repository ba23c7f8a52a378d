namespace App.Model.Config;

public class ConfigSettingsModel
{
    public ConfigSettingsDefaultModel Default { get; set; } = null!;
    /// <summary>
    /// Searched in order, and the first host listing the domain wins.
    /// </summary>
    public List<ConfigHostModel> Hosts { get; set; } = [];
}
