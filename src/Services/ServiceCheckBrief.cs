/*
 * Holds the data for a service-check panel: the links to check, the verdict of each check, the
 * footer choice, the label texts and the assembled settings. ServiceCheckSettings bundles the
 * timing numbers, flags, footer, texts and items. Its equality compares the texts by their
 * overrides and the items in order. ServiceCheckTexts resolves each label from overrides first,
 * then defaults, then an empty string, and fills "{n}" with an invariant-culture number.
 */
namespace TalriRia.Services;

/// <summary>Одна ссылка проверки.</summary>
public sealed record ServiceCheckItem(string Id, string Title, Uri Url)
{
    public string Id { get; init; } = Id;
    public string Title { get; init; } = Title;
    public Uri Url { get; init; } = Url;
    /// <summary>
    /// Icon, Group, Local and Marked are not constructor parameters, so they stay null or false
    /// unless an object initializer or with-expression sets them.
    /// </summary>
    public Uri? Icon { get; init; }
    public string? Group { get; init; }
    public bool Local { get; init; }
    public bool Marked { get; init; }
}

/// <summary>Вердикт одной проверки. Down пишется готовым значением: Ms не нужен.</summary>
public readonly record struct ServiceCheckVerdict(ServiceCheckState State, int Ms)
{
    public ServiceCheckState State { get; init; } = State;
    public int Ms { get; init; } = Ms;

    public static ServiceCheckVerdict Ok(int ms) => new(ServiceCheckState.Ok, ms);
    public static ServiceCheckVerdict Slow(int ms) => new(ServiceCheckState.Slow, ms);
    /// <summary>
    /// Down is one shared value with Ms 0, so a verdict built as Ok(0) differs from it only by
    /// State; use IsDown rather than Ms to detect failure.
    /// </summary>
    public static readonly ServiceCheckVerdict Down = new(ServiceCheckState.Down, 0);

    public bool IsDown => State == ServiceCheckState.Down;
}

public enum ServiceCheckFooterKind { Standard, Own, Off }

/// <summary>Подвал панели: Standard — по умолчанию; Own — свой текст; Off — без него.</summary>
public readonly record struct ServiceCheckFooter(ServiceCheckFooterKind Kind, string? Text = null)
{
    public static readonly ServiceCheckFooter Standard = new(ServiceCheckFooterKind.Standard);
    public static readonly ServiceCheckFooter Off = new(ServiceCheckFooterKind.Off);
    /// <summary>
    /// Only OwnText carries text; Standard and Off leave Text null. Struct equality compares Kind
    /// and Text together, so OwnText("a") equals another OwnText("a").
    /// </summary>
    public static ServiceCheckFooter OwnText(string text) => new(ServiceCheckFooterKind.Own, text);
}

/// <summary>Подписи панели: свои тексты поверх умолчаний.</summary>
public sealed class ServiceCheckTexts : IEquatable<ServiceCheckTexts>
{
    /// <summary>
    /// Lookup order is Own, then Defaults, then "". For example, with Own["ok"] = "Up", this["ok"]
    /// gives "Up", this["fail"] gives the default, and an unknown key gives "".
    /// </summary>
    public string this[string key] => Own.TryGetValue(key, out var s)
        ? s
        : Defaults.TryGetValue(key, out var d) ? d
        : "";

    /// <summary>Все ключи подписей.</summary>
    public static readonly string[] Keys =
        ["checking_vpn", "checking_no_vpn", "checked_vpn", "checked_no_vpn", "ago",
         "ok", "slow", "fail", "ms", "hint_vpn", "hint_no_vpn", "hint_ru",
         "retry", "retry_in", "change_server", "close"];

    /// <summary>Подписи по умолчанию; {n} заменяется числом.</summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        ["checking_vpn"] = "Проверяем через VPN…",
        ["checking_no_vpn"] = "Проверяем без VPN…",
        ["checked_vpn"] = "Проверено через VPN",
        ["checked_no_vpn"] = "Проверено без VPN",
        ["ago"] = "{n} с назад",
        ["ok"] = "Работает",
        ["slow"] = "Медленно",
        ["fail"] = "Не отвечает",
        ["ms"] = "{n} мс",
        ["hint_vpn"] = "Попробуйте сменить сервер.",
        ["hint_no_vpn"] = "Включите VPN и проверьте ещё раз.",
        ["hint_ru"] = "Российские сервисы могут не открываться через VPN — это нормально.",
        ["retry"] = "Проверить ещё раз",
        ["retry_in"] = "Проверить ещё раз · {n} с",
        ["change_server"] = "Сменить сервер",
        ["close"] = "Закрыть",
    };

    /// <summary>Свои тексты, перекрывают умолчания.</summary>
    public Dictionary<string, string> Own { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Replace substitutes every "{n}", so with defaults Ago(5) gives "5 с назад". An override
    /// without "{n}" comes back unchanged.
    /// </summary>
    public string Ago(int seconds) =>
        this["ago"].Replace("{n}", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public string Ms(int value) =>
        this["ms"].Replace("{n}", value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public string RetryIn(int seconds) =>
        this["retry_in"].Replace("{n}", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Only Own is compared, since Defaults is static and shared. Equal counts plus every key
    /// matching with the same value means the two override sets are identical.
    /// </summary>
    public bool Equals(ServiceCheckTexts? other) =>
        other is not null && Own.Count == other.Own.Count
        && Own.All(kv => other.Own.TryGetValue(kv.Key, out var s) && s == kv.Value);

    public override bool Equals(object? obj) => Equals(obj as ServiceCheckTexts);
    /// <summary>
    /// Hashing on the count alone stays consistent with Equals, because equal override sets always
    /// have equal counts.
    /// </summary>
    public override int GetHashCode() => Own.Count;
}

/// <summary>Собранная конфигурация панели проверки сервисов.</summary>
public sealed record ServiceCheckSettings(
    string Title,
    double SlowAfter,
    double Timeout,
    bool SortFailedFirst,
    double CacheFor,
    double Cooldown,
    bool EntryPill,
    ServiceCheckFooter Footer,
    bool ExplicitMarks,
    ServiceCheckTexts Texts,
    IReadOnlyList<ServiceCheckItem> Items)
{
    /// <summary>
    /// This replaces the generated record equality, so Texts is compared by content and Items
    /// element by element in order, not by reference. The doubles use ==, so a NaN setting never
    /// equals itself.
    /// </summary>
    public bool Equals(ServiceCheckSettings? other) =>
        other is not null
        && Title == other.Title
        && SlowAfter == other.SlowAfter && Timeout == other.Timeout
        && SortFailedFirst == other.SortFailedFirst
        && CacheFor == other.CacheFor && Cooldown == other.Cooldown
        && EntryPill == other.EntryPill && Footer == other.Footer && ExplicitMarks == other.ExplicitMarks
        && Texts.Equals(other.Texts)
        && Items.SequenceEqual(other.Items);

    /// <summary>
    /// Only Title and the item count feed the hash, which stays consistent with Equals because
    /// equal settings always share both.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Title, Items.Count);
}
