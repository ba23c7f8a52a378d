using YamlDotNet.Serialization;

namespace App.Model.Config;

public class ConfigAppLauncherModel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string? Arguments { get; set; }
    public string? WorkingDirectory { get; set; }

    /// <summary>
    /// Runtime state. YamlIgnore also keeps it out of merging and diffing.
    /// </summary>
    [YamlIgnore]
    public int? ProcessId { get; set; }

    [YamlIgnore]
    public bool? IsRunning { get; set; }
}
