using System.Collections.Concurrent;

namespace App.Service.Watcher;

public class FileContentChangeWatcher
{
    private static readonly ConcurrentDictionary<string, bool> Urls = new();

    public static void RegisterUrl(string url, bool isOverride) => Urls[url] = isOverride;
}
