using System.Collections.Concurrent;

namespace App.Service.System;

public class GroupTrackingService
{
    private static readonly ConcurrentDictionary<string, bool> ActiveGroups = new();

    public static void SetActive(string groupId, bool active) => ActiveGroups[groupId] = active;

    public static bool IsActive(string groupId) => ActiveGroups.TryGetValue(groupId, out var active) && active;
}
