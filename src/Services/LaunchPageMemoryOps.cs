/*
 * Saves page show history through ILaunchPageMemory. MarkShown updates the times first, so the
 * counts are trimmed to the same ids.
 */
namespace TalriRia.Services;

/// <summary>Запись показов страниц в память клиента.</summary>
public static class LaunchPageMemoryOps {
    public static void MarkShown(ILaunchPageMemory memory, string id, double nowSec) {
        var nextAt = LaunchPageRule.Remember(memory.ShownAt(), id, nowSec);
        memory.Save(nextAt, LaunchPageRule.RememberCount(memory.ShownCount(), id, nextAt.Keys));
    }

    public static void Forget(ILaunchPageMemory memory, string id) {
        // Forget removes the id from both maps and saves them together.
        var at = memory.ShownAt().Where(kv => kv.Key != id).ToDictionary(kv => kv.Key, kv => kv.Value);
        var count = memory.ShownCount().Where(kv => kv.Key != id).ToDictionary(kv => kv.Key, kv => kv.Value);
        memory.Save(at, count);
    }
}
