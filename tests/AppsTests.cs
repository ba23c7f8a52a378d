using App.Core.Enums;
using App.Model.Config;
using App.Service.System;
using Microsoft.Extensions.DependencyInjection;

namespace App.Tests;

public class AppsTests
{
    /// <summary>
    /// The launcher arguments fill string.Format's {0}, so this YAML must contain no other braces.
    /// Port 9 is the default url.
    /// </summary>
    private const string Yaml = """
        settings:
          default:
            url: http://127.0.0.1:9/
        groups:
          - id: auto-group
            state: Auto
          - id: off-group
            state: Off
        apps:
          - id: app
            name: App
            relatedGroup: auto-group
            launchers:
              - id: launcher
                name: Launcher
                command: sh
                arguments: {0}
        """;

    /// <summary>
    /// Launches the first launcher and stores its process id on it, as the tests read it from
    /// there.
    /// </summary>
    private static (ConfigModel Config, ConfigAppLauncherModel Launcher, TaskManager TaskManager, AppService AppService) Start(ProxyTestEnvironment environment)
    {
        var config = environment.CreateProxyService().GetConfig();
        var taskManager = environment.Services.GetRequiredService<TaskManager>();
        taskManager.SetConfig(config);
        var launcher = config.Apps[0].Launchers[0];
        launcher.ProcessId = taskManager.LaunchApp(launcher, config.Apps[0].Name);
        return (config, launcher, taskManager, environment.Services.GetRequiredService<AppService>());
    }

    [Fact]
    public void ShortCommandOutputIsCapturedAndItsEndReportedAsStopped()
    {
        using var environment = new ProxyTestEnvironment(string.Format(Yaml, "'-c \"echo out; echo err >&2\"'"));
        var (config, launcher, taskManager, appService) = Start(environment);
        var processId = launcher.ProcessId!.Value;

        Assert.True(SpinWait.SpinUntil(() => appService.GetRunningApps(config.Apps)[0].Launchers[0].IsRunning == false, 5000));
        Assert.True(SpinWait.SpinUntil(() => taskManager.GetAppOutput(processId).Count() == 2, 5000));
        // Stdout and stderr arrive independently, so their order isn't fixed; sorting makes the
        // comparison stable.
        Assert.Equal(["err", "out"], taskManager.GetAppOutput(processId).Select(e => e.Output).Order());
        // Once the process has ended, its related Auto group is reported as disabled.
        Assert.False(config.Groups[0].Enabled);
    }

    [Fact]
    public async Task StopEndsTheProcessTreeAndTheAutoGroupWithIt()
    {
        // The trailing true keeps sh running as the parent, so sleep shows up as its child
        // process.
        using var environment = new ProxyTestEnvironment(string.Format(Yaml, "'-c \"sleep 300; true\"'"));
        var (config, launcher, taskManager, appService) = Start(environment);
        var processId = launcher.ProcessId!.Value;
        // This /proc file lists the child pids of the launched sh. It is Linux only.
        SpinWait.SpinUntil(() => File.ReadAllText($"/proc/{processId}/task/{processId}/children").Length > 0, 5000);
        var childId = int.Parse(File.ReadAllText($"/proc/{processId}/task/{processId}/children").Trim());

        Assert.True(appService.GetRunningApps(config.Apps)[0].Launchers[0].IsRunning);
        Assert.Contains(processId, taskManager.GetManagedPids());
        Assert.True(config.Groups[0].Enabled);
        Assert.False(config.Groups[1].Enabled);

        // WaitAsync bounds StopApp at 5 s, so a hang fails the test instead of stalling it.
        await Task.Run(() => taskManager.StopApp(launcher, config.Apps[0].Name)).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.False(appService.GetRunningApps(config.Apps)[0].Launchers[0].IsRunning);
        // The child counts as ended once its stat file is gone or shows state Z (zombie).
        Assert.True(SpinWait.SpinUntil(() => !File.Exists($"/proc/{childId}/stat") || File.ReadAllText($"/proc/{childId}/stat").Contains(") Z "), 5000));
        Assert.False(config.Groups[0].Enabled);
        // Stopping disables the group but leaves its configured state at Auto.
        Assert.Equal(GroupStateEnum.Auto, config.Groups[0].State);
    }

    [Fact]
    public void AppWithoutRelatedGroupLeavesUnnamedGroupsAlone()
    {
        // An empty relatedGroup must not switch on the Auto group.
        using var environment = new ProxyTestEnvironment(string.Format(Yaml, "'-c \"sleep 300\"'").Replace("relatedGroup: auto-group", "relatedGroup:"));
        var (config, launcher, taskManager, _) = Start(environment);

        Assert.False(config.Groups[0].Enabled);
        // Stops the sleep so it does not outlive the test.
        taskManager.StopApp(launcher, config.Apps[0].Name);
    }
}
