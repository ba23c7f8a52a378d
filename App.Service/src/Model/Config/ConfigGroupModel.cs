using App.Core.Enums;
using App.Service.System;
using YamlDotNet.Serialization;

namespace App.Model.Config;

public class ConfigGroupModel
{
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Section { get; set; }
    public string? RelatedApp { get; set; }
    public GroupStateEnum? State { get; set; }
    public IEnumerable<ConfigOverrideModel> Overrides { get; set; } = [];

    /// <summary>
    /// Computed and never saved, merged or diffed. With Auto, GroupTrackingService is asked on
    /// every read.
    /// </summary>
    [YamlIgnore]
    public bool Enabled => State switch
    {
        GroupStateEnum.On => true,
        GroupStateEnum.Auto => GroupTrackingService.IsActive(Id),
        _ => false
    };
}
