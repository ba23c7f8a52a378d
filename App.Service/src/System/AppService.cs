using System.Diagnostics;
using App.Model.Config;

namespace App.Service.System;

public class AppService
{
    public List<ConfigAppModel> GetRunningApps(IEnumerable<ConfigAppModel> apps)
    {
        foreach (var launcher in apps.SelectMany(a => a.Launchers))
        {
            launcher.IsRunning = launcher.ProcessId is int processId && IsAlive(processId);
            if (launcher.IsRunning == false)
            {
                launcher.ProcessId = null;
            }
        }

        return apps.ToList();
    }

    private static bool IsAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
