namespace App.Service.System;

public class CommandLineService
{
    public string? GetUserConfigDirectory()
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, "--config-dir");
        return index != -1 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
