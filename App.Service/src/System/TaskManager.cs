using System.Collections.Concurrent;
using System.Diagnostics;
using App.Model.Config;

namespace App.Service.System;

public record AppOutputEntry(string Output);

public class TaskManager
{
    private readonly ConcurrentDictionary<int, ManagedProcess> _processes = new();
    private ConfigModel? _config;

    public void SetConfig(ConfigModel config)
    {
        _config = config;
        foreach (var app in config.Apps)
        {
            foreach (var launcher in app.Launchers)
            {
                launcher.ProcessId ??= _processes.Values
                    .FirstOrDefault(p => p.AppName == app.Name && p.LauncherId == launcher.Id && !p.Process.HasExited)?.Process.Id;
            }
        }
    }

    public int LaunchApp(ConfigAppLauncherModel launcher, string appName)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(launcher.Command, launcher.Arguments ?? string.Empty)
            {
                WorkingDirectory = launcher.WorkingDirectory ?? string.Empty,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            },
            EnableRaisingEvents = true
        };
        var managed = new ManagedProcess(process, appName, launcher.Id, new ConcurrentQueue<AppOutputEntry>());
        process.OutputDataReceived += (_, e) => managed.AddOutput(e.Data);
        process.ErrorDataReceived += (_, e) => managed.AddOutput(e.Data);
        process.Exited += (_, _) => SetGroupActive(appName, false);

        process.Start();
        _processes[process.Id] = managed;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        SetGroupActive(appName, !process.HasExited);
        return process.Id;
    }

    public void StopApp(ConfigAppLauncherModel launcher, string appName)
    {
        if (launcher.ProcessId is not int processId || !_processes.TryGetValue(processId, out var managed))
        {
            return;
        }

        managed.Process.Kill(entireProcessTree: true);
        managed.Process.WaitForExit();
    }

    public IEnumerable<int> GetManagedPids() => _processes.Keys.ToList();

    public IEnumerable<AppOutputEntry> GetAppOutput(int processId) =>
        _processes.TryGetValue(processId, out var managed) ? managed.Output.ToList() : [];

    private void SetGroupActive(string appName, bool active)
    {
        var relatedGroup = _config?.Apps.FirstOrDefault(a => a.Name == appName)?.RelatedGroup;
        var group = _config?.Groups.FirstOrDefault(g => relatedGroup != null && (g.Id == relatedGroup || g.Name == relatedGroup));
        if (group != null)
        {
            GroupTrackingService.SetActive(group.Id, active);
        }
    }

    private record ManagedProcess(Process Process, string AppName, string LauncherId, ConcurrentQueue<AppOutputEntry> Output)
    {
        public void AddOutput(string? line)
        {
            if (line != null)
            {
                Output.Enqueue(new AppOutputEntry(line));
            }
        }
    }
}
