using App.Model.Config;

namespace App.Web.UI;

public record LogEntry(DateTime Timestamp, string Message);

public class AppRowItem
{
    public required ConfigAppModel App { get; init; }
    public required List<LauncherInfo> Launchers { get; init; }
}

public class LauncherInfo
{
    public required ConfigAppLauncherModel Launcher { get; init; }
    public bool IsRunning { get; init; }
    public bool IsManagedByApp { get; init; }
}

/// <summary>
/// One list entry: either a section heading, marked by IsSection, or a group row; Group is nullable
/// for the heading case.
/// </summary>
public class OverrideGroupItem
{
    public string DisplayText { get; init; } = string.Empty;
    public bool IsSection { get; init; }
    public ConfigGroupModel? Group { get; init; }
}
