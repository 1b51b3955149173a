/*
 * Decides whether a launch config yields a client screen plan or a web page plan, and when the
 * plan is due. Both planners check the same things in turn: a valid id, the target, then Due
 * against the stored show times and counts. The screen and page checks exclude each other, so one
 * config never produces both plans. Before showing a plan after its delay, callers can recheck it
 * with StillWanted. After a show, Remember and RememberCount update the history and keep only the
 * newest KeepIds ids.
 */
namespace TalriRia.Services;

using TalriRia.Services.Email;
using TalriRia.Services.ServerPage;

/// <summary>Разбор и решение по launch-страничкам: экран клиента или веб-страница.</summary>
public static class LaunchPageRule {
    /// <summary>Экраны, которые поддерживает клиент.</summary>
    public static readonly IReadOnlyCollection<string> Screens = new HashSet<string>(StringComparer.Ordinal)
        { "email", "widget" };

    /// <summary>
    /// ValidId accepts ids of 1 to 64 characters. An empty, missing or longer id makes both
    /// planners return null.
    /// </summary>
    public const int IdMaxLength = 64;

    /// <summary>Сколько последних id помним.</summary>
    public const int KeepIds = 20;

    /// <summary>
    /// DelayMs uses this when DelayS is missing or NaN, and clamps every result into 0..MaxDelayS
    /// seconds.
    /// </summary>
    public const double DefaultDelayS = 1.5;
    public const double MaxDelayS = 30;

    public const int Attempts = 3;

    public const int RetryMs = 4000;

    /// <summary>За это время до запуска показывали связь почты/оплаты — новую страницу не показываем.</summary>
    public const long EmailRecentMs = 60000;

    public sealed record ScreenPlan(string Id, string Screen, int DelayMs);

    public sealed record PagePlan(string Id, string Url, PageWindowStyle Style, int DelayMs, IReadOnlyList<string> Alternates) {
        /// <summary>
        /// Built anew on each access, with the primary Url always first and the alternates after it
        /// in their order.
        /// </summary>
        public IReadOnlyList<string> Addresses => new[] { Url }.Concat(Alternates).ToList();
    }

    static string? ValidId(LaunchPageConfig? config) =>
        config?.Id is { Length: > 0 and <= IdMaxLength } id ? id : null;

    /// <summary>Пора ли показывать: не исчерпан лимит показов и прошёл интервал с прошлого показа.</summary>
    public static bool Due(LaunchPageConfig config, string id, IReadOnlyDictionary<string, double> shownAt, IReadOnlyDictionary<string, int> shownCount, double nowSec) {
        // A show limit applies only if it is finite and at least 1. An id with no count counts as
        // 0. For example, MaxShows 2 with a count of 2 blocks the show, while MaxShows 0 or NaN
        // means no limit.
        if (config.MaxShows is { } max && double.IsFinite(max) && max >= 1
            && (shownCount.TryGetValue(id, out var count) ? count : 0) >= max) {
            return false;
        }
        if (shownAt.TryGetValue(id, out var at)) {
            // An id already shown repeats only when EveryHours is positive and that long has
            // passed, so a missing, zero or NaN interval means show once. For example, EveryHours
            // 24 with a show at 1000 s is due again from nowSec 87400.
            if (config.EveryHours is not { } hours || !(hours > 0) || nowSec - at < hours * 3600) {
                return false;
            }
        }
        return true;
    }

    public static int DelayMs(LaunchPageConfig config) {
        var delay = config.DelayS ?? DefaultDelayS;
        if (double.IsNaN(delay)) {
            delay = DefaultDelayS;
        }
        // The value is clamped, then converted to milliseconds and truncated. For example, 45
        // gives 30000, -2 gives 0, 0.25 gives 250 and +Infinity gives 30000.
        return (int)(Math.Clamp(delay, 0, MaxDelayS) * 1000);
    }

    /// <summary>План показа экрана клиента; null — показывать нечего.</summary>
    public static ScreenPlan? ScreenPlanOf(LaunchPageConfig config, IReadOnlyDictionary<string, double> shownAt, IReadOnlyDictionary<string, int> shownCount, double nowSec) {
        // The screen name must be in Screens, which uses an ordinal, case-sensitive comparison.
        if (ValidId(config) is not { } id
            || config.Screen is not { } s || !Screens.Contains(s)
            || !Due(config, id, shownAt, shownCount, nowSec)) {
            return null;
        }
        return new ScreenPlan(id, s, DelayMs(config));
    }

    /// <summary>План показа веб-страницы; null — показывать нечего.</summary>
    public static PagePlan? PagePlanOf(LaunchPageConfig config, IReadOnlyDictionary<string, double> shownAt, IReadOnlyDictionary<string, int> shownCount, double nowSec) {
        // A config that names a supported screen never becomes a page. The page also needs a link
        // that PageBridge.WebUrl accepts.
        if (ValidId(config) is not { } id
            || PageBridge.WebUrl(config.Link) is not { } url
            || (config.Screen is not null && Screens.Contains(config.Screen))
            || !Due(config, id, shownAt, shownCount, nowSec)) {
            return null;
        }
        // The alternates leave out the primary url, so Addresses never lists it twice.
        return new PagePlan(id, url, PageBridge.StyleOf(config.WebStyle), DelayMs(config),
            PageAddresses.Alternates(config.Alt).Where(a => a != url).ToList());
    }

    /// <summary>
    /// This rechecks the current config, for example after the delay, and is false if the id or
    /// screen has changed or the config is gone.
    /// </summary>
    public static bool StillWanted(ScreenPlan plan, LaunchPageConfig? config) =>
        config is not null && config.Id == plan.Id && config.Screen == plan.Screen;

    /// <summary>
    /// This mirrors the PagePlanOf checks: same id, not a supported screen, and the same resolved
    /// url.
    /// </summary>
    public static bool StillWanted(PagePlan plan, LaunchPageConfig? config) =>
        config is not null && config.Id == plan.Id
            && (config.Screen is null || !Screens.Contains(config.Screen))
            && PageBridge.WebUrl(config.Link) == plan.Url;

    public static Dictionary<string, double> Remember(IReadOnlyDictionary<string, double> shownAt, string id, double nowSec) {
        // Works on a copy, so the caller's history stays as it was.
        var next = new Dictionary<string, double>(shownAt) { [id] = nowSec };
        if (next.Count > KeepIds) {
            // The oldest timestamps are dropped until KeepIds remain. For example, with 21 entries
            // the one with the smallest time is removed.
            foreach (var key in next.OrderBy(kv => kv.Value).Take(next.Count - KeepIds).Select(kv => kv.Key).ToList()) {
                next.Remove(key);
            }
        }
        return next;
    }

    /// <summary>Счётчик забываем, только когда id выбыл из запомненных.</summary>
    public static Dictionary<string, int> RememberCount(IReadOnlyDictionary<string, int> counts, string id, IEnumerable<string> kept) {
        var keep = new HashSet<string>(kept);
        var next = new Dictionary<string, int>(counts);
        // The count goes up before filtering, but the id itself is dropped if it is not in kept.
        next[id] = (next.TryGetValue(id, out var n) ? n : 0) + 1;
        return next.Where(kv => keep.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>Доступен ли экран «почта»: почта включена, адрес ещё не привязан и строка сохранения доступна.</summary>
    public static bool EmailScreenAvailable(EmailConfig? config, EmailEntryPoints points) =>
        config?.Enabled == true
            && config.Linked != true
            && points.SaveRow;

    /// <summary>Показывали ли связь почты/оплаты за эти <see cref="EmailRecentMs"/> — тогда страницу не запускаем.</summary>
    public static bool EmailSheetRecentlyShown(long? lastEmailSheetMs, long nowMs, bool afterPayShownThisLaunch) =>
        afterPayShownThisLaunch || lastEmailSheetMs is { } sec && nowMs - sec < EmailRecentMs;

    /// <summary>
    /// Unknown screen names are never available, and "widget" depends only on the caller's flag.
    /// </summary>
    public static bool ScreenAvailable(string screen, EmailConfig? emailConfig, EmailEntryPoints emailPoints,
        bool widgetAvailable = false) =>
        screen switch {
            "email" => EmailScreenAvailable(emailConfig, emailPoints),
            "widget" => widgetAvailable,
            _ => false,
        };

    /// <summary>
    /// The home screen counts as clear only when the window and home page are shown and no blocking
    /// overlay is present.
    /// </summary>
    public static bool HomeClear(bool windowShown, bool homePage, bool onboarding, bool updateBlocking,
        bool sheetOpen, bool modalUp, bool pageWindow, bool other) =>
        windowShown && homePage && !onboarding && !updateBlocking && !sheetOpen && !modalUp && !pageWindow && !other;
}
