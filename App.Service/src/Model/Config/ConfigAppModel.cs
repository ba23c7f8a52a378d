namespace App.Model.Config;

public class ConfigAppModel
{
    /// <summary>
    /// Must be unique among apps, or ValidateUniqueIds throws.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? RelatedGroup { get; set; }
    public List<ConfigAppLauncherModel> Launchers { get; set; } = [];
}
