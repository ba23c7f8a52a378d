namespace App.Model.Config;

public class ConfigOverrideHeaderModel
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Needed by deserialization and by the merger's Activator.CreateInstance.
    /// </summary>
    public ConfigOverrideHeaderModel()
    {
    }

    public ConfigOverrideHeaderModel(string key, string value)
    {
        Key = key;
        Value = value;
    }
}
