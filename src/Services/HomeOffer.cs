/*
 * Turns server tariffs and an optional offer config into the texts of the home-screen offer, and
 * falls back to built-in Russian defaults for every blank field. ParseRub and PlanMonths reduce
 * each tariff to a price and a month count. ComputePrice picks the cheapest per month and notes a
 * separate monthly plan, and Fill puts those numbers into the templates. ResolveTexts and
 * PriceLine choose the template from the resulting price. Everything is static and stateless, so
 * calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalriRia.Services;

public record OfferBenefit(string IconKey, string Text);

/// <summary>
/// Terms is left null by ResolveTexts when no price could be computed.
/// </summary>
public record OfferTexts(
    string Title,
    IReadOnlyList<OfferBenefit> Benefits,
    string Cta,
    string Terms,
    string Trust);

public static class HomeOffer
{
    public const string DefTitle = "Подключите за минуту";
    public const string DefTitleExpired = "Подписка закончилась";
    public const string DefB1 = "Банки, Госуслуги, Ozon без сбоев";
    public const string DefB2 = "Один тап, без настроек";
    public const string DefB3 = "Отмена в любой момент";
    public const string DefCta = "Оформить и включить";
    public const string DefCtaExpired = "Продлить и включить";
    public const string DefTermsYear = "{total} ₽ за год ({per_month} ₽/мес) или {monthly} ₽ помесячно";
    public const string DefTermsYearOnly = "{total} ₽ за год ({per_month} ₽/мес)";
    public const string DefTermsGeneric = "От {per_month} ₽ в месяц";
    public const string DefTrust = "СБП или карта · поддержка 24/7 в приложении";
    public const string DefStatus = "Готов к подключению";
    // Строка под ценой: для годового тарифа — «при оплате за год»,
    // иначе обобщённо «от X».
    public const string DefPriceYear = "от {price} при оплате за год";
    public const string DefPriceGeneric = "от {price}";

    /// <summary>
    /// A null config counts as disabled, so the offer stays hidden until the config has Enabled set
    /// to true.
    /// </summary>
    public static bool IsEnabled(HomeOfferConfig c) => c is { Enabled: true };

    // SVG-пути в координатах 24×24; неизвестный ключ — фигурка по умолчанию.
    public static string IconPath(string key) => key switch
    {
        "zap"      => "M13 2L3 14H12L11 22L21 10H12L13 2Z",
        "cancel"   => "M4.2 4.2A2 2 0 0 0 3 6V20A2 2 0 0 0 5 22H19A2 2 0 0 0 20.82 20.82 "
                    + "M21 15.5V6A2 2 0 0 0 19 4H9.5 "
                    + "M16 2V6 M3 10H10 M21 10H15.5 "
                    + "M2 2L22 22",
        "support"  => "M3 14H6A2 2 0 0 1 8 16V19A2 2 0 0 1 6 21H5A2 2 0 0 1 3 19V12A9 9 0 0 1 21 12"
                    + "V19A2 2 0 0 1 19 21H18A2 2 0 0 1 16 19V16A2 2 0 0 1 18 14H21",
        "globe"    => "M12 2A10 10 0 1 0 12 22A10 10 0 1 0 12 2Z "
                    + "M12 2A14.5 14.5 0 0 0 12 22A14.5 14.5 0 0 0 12 2 "
                    + "M2 12H22",
        "shield"   => "M20 13C20 18 16.5 20.5 12.34 21.95A1 1 0 0 1 11.67 21.94C7.5 20.5 4 18 4 13V6A1 1 0 0 1 5 5C7 5 9.5 3.8 11.24 2.28"
                    + "A1.17 1.17 0 0 1 12.76 2.28C14.51 3.81 17 5 19 5A1 1 0 0 1 20 6Z "
                    + "M9 12L11 14L15 10",
        "phone"    => "M7 2H17A2 2 0 0 1 19 4V20A2 2 0 0 1 17 22H7A2 2 0 0 1 5 20V4A2 2 0 0 1 7 2Z M12 18H12.01",
        "wallet"   => "M19 7V4A1 1 0 0 0 18 3H5A2 2 0 0 0 5 7H20A1 1 0 0 1 21 8V12H18A2 2 0 0 0 18 16H21A1 1 0 0 0 22 15V13A1 1 0 0 0 21 12 "
                    + "M3 5V19A2 2 0 0 0 5 21H20A1 1 0 0 0 21 20V16",
        "check"    => "M12 2A10 10 0 1 0 12 22A10 10 0 1 0 12 2Z M9 12L11 14L15 10",
        _          => "M3 22H21 M6 18V11 M10 18V11 M14 18V11 M18 18V11 M12 2L20 7H4Z"
    };

    /// <summary>
    /// For 990 this gives "990 ₽/мес"; Fill uses it for the {price} placeholder.
    /// </summary>
    public static string PriceUnit(int perMonthRub) => $"{perMonthRub} ₽/мес";

    // Только известные ключи; неизвестный ключ заменяется по позиции:
    // первый пункт «bank», второй «zap», остальные «cancel».
    public static readonly string[] IconKeys = ["bank", "zap", "cancel", "support", "globe", "shield", "phone", "wallet", "check"];

    /// <summary>
    /// Example: ("globe", 2) keeps "globe", while ("star", 0) becomes "bank" and (null, 5) becomes
    /// "cancel".
    /// </summary>
    public static string IconKey(string key, int index) =>
        (key != null && System.Array.IndexOf(IconKeys, key) >= 0)
            ? key! : (index == 0 ? "bank" : (index == 1 ? "zap" : "cancel"));

    // Цена оффера считается по тарифам; в шаблонах подставляются
    // {price} / {per_month} / {total} / {monthly}.

    public static double? ParseRub(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Non-breaking and ordinary spaces and the ruble sign are stripped and a comma becomes a
        // dot, so "1 990 ₽" parses as 1990 and "990,50" as 990.5; zero, negative or unparsable
        // values give null.
        var s = raw.Replace("\u00A0", "").Replace(" ", "").Replace("₽", "").Replace(",", ".");
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
            ? v : null;
    }

    public static int PlanMonths(string? type, string? name)
    {
        // month/three/year по типу плана, «год» в имени — 12, иначе число
        // из имени; без числа — 1 месяц.
        switch (type)
        {
            // The type wins over the name, so a plan typed "month" is one month whatever its name
            // says.
            case "year": return 12;
            case "three": return 3;
            case "month": return 1;
        }
        var n = (name ?? "").ToLowerInvariant();
        if (n.Contains("год")) return 12;
        var m = Regex.Match(n, @"(\d+)");
        // Only the first run of digits counts, so "Тариф 6 мес" gives 6. No digits, zero, or a
        // number too large for int falls back to 1.
        return m.Success && int.TryParse(m.Groups[1].Value, out var k) && k > 0 ? k : 1;
    }

    // Цена для оффера: минимум за месяц среди тарифов; ежемесячный план —
    // если он есть среди тарифов и его сумма отличается от итоговой.
    public static OfferPrice? ComputePrice(IEnumerable<(string? name, string? type, string price)>? plans)
    {
        if (plans == null) return null;
        OfferPrice? best = null;
        int? monthly = null;
        foreach (var p in plans)
        {
            var v = ParseRub(p.price);
            // Tariffs with an unreadable or non-positive price are skipped entirely and cannot
            // become best.
            if (v == null) continue;
            var months = PlanMonths(p.type, p.name);
            // If several one-month plans appear, the last one seen is kept as the monthly price.
            if (months == 1) monthly = (int)Math.Round(v.Value, MidpointRounding.AwayFromZero);
            // The per-month price is rounded half away from zero: 2990 over 3 months gives 996.67,
            // rounded to 997.
            var perMonth = (int)Math.Round(v.Value / months, MidpointRounding.AwayFromZero);
            // Strict less-than keeps the earlier tariff on a tie. Example: a year plan at 11880
            // gives 990 per month and a month plan at 1490 gives 1490, so the year plan wins. An
            // empty type is stored as a null PlanType, so a plan that is a year only by its name
            // still gets the generic templates.
            if (best == null || perMonth < best.PerMonthRub)
                best = new OfferPrice(perMonth, string.IsNullOrEmpty(p.type) ? null : p.type,
                    (int)Math.Round(v.Value, MidpointRounding.AwayFromZero), null);
        }
        // Null when no tariff had a usable price, which makes ResolveTexts drop the terms and
        // PriceLine return null.
        if (best == null) return null;
        // In the example above MonthlyPlanRub becomes 1490. If the only plan is the 1490 month
        // plan, its total equals the monthly sum and MonthlyPlanRub stays null.
        var result = best with { MonthlyPlanRub = monthly != null && monthly != best.TotalRub ? monthly : null };
        return result;
    }

    // {price} — «X ₽/мес»; {per_month} — число за месяц; {total} — сумма плана;
    // {monthly} — сумма месячного плана, а без него — число за месяц.
    public static string Fill(string template, OfferPrice? price)
    {
        // With no price the template is returned with its placeholders untouched.
        if (price == null) return template;
        // Example with 990 per month, total 11880 and monthly 1490: DefTermsYear becomes "11880 ₽
        // за год (990 ₽/мес) или 1490 ₽ помесячно". Numbers use invariant culture, so no group
        // separators are inserted.
        return template
            .Replace("{price}", PriceUnit(price.PerMonthRub))
            .Replace("{total}", price.TotalRub.ToString(CultureInfo.InvariantCulture))
            .Replace("{per_month}", price.PerMonthRub.ToString(CultureInfo.InvariantCulture))
            .Replace("{monthly}", (price.MonthlyPlanRub ?? price.PerMonthRub).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Whitespace-only config strings count as unset, so the built-in default takes over.
    /// </summary>
    private static string? NotBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // Пустое в конфиге заменяется встроенными текстами: пункты, условия
    // по типу тарифа, заголовок, кнопка, доверие.
    public static OfferTexts ResolveTexts(HomeOfferConfig? c, OfferPrice? price, bool expired)
    {
        // Benefits with blank text are dropped before positions are counted, so fallback icons
        // follow the order of the remaining items.
        var src = c?.Benefits?.Where(b => !string.IsNullOrWhiteSpace(b?.Text))
                    .Select(b => (icon: b.Icon, text: b.Text!)).ToList();
        // The defaults are used only when the config yields no benefit at all; a single configured
        // item replaces all three.
        if (src == null || src.Count <= 0)
            src = [("bank", DefB1), ("zap", DefB2), ("cancel", DefB3)];
        // At most four benefits are shown; any beyond the fourth are ignored.
        var benefits = src.Take(4)
            .Select((b, i) => new OfferBenefit(IconKey(b.icon, i), b.text)).ToList();

        string? termsTemplate;
        // The year templates apply only when the cheapest plan's type is "year"; the longer one
        // also needs a distinct monthly plan to quote.
        if (price == null)
            termsTemplate = null;
        else if (price.PlanType == "year" && price.MonthlyPlanRub != null)
            termsTemplate = NotBlank(c?.TermsYear) ?? DefTermsYear;
        else if (price.PlanType == "year")
            termsTemplate = NotBlank(c?.TermsYearOnly) ?? DefTermsYearOnly;
        else
            termsTemplate = NotBlank(c?.TermsGeneric) ?? DefTermsGeneric;

        // The expired flag switches both the title and the button to their renewal variants, each
        // with its own config field and default.
        return new OfferTexts(
            NotBlank(expired ? c?.TitleExpired : c?.Title) ?? (expired ? DefTitleExpired : DefTitle),
            benefits,
            NotBlank(expired ? c?.CtaExpired : c?.Cta) ?? (expired ? DefCtaExpired : DefCta),
            termsTemplate == null ? null : Fill(termsTemplate, price),
            NotBlank(c?.Trust) ?? DefTrust);
    }

    // Строка под ценой, когда цена есть: «при оплате за год» только для года;
    // иначе обобщённо «от X».
    public static string? PriceLine(HomeOfferConfig? c, OfferPrice? price) =>
        price == null ? null
        : Fill(NotBlank(c?.PriceLine) ?? (price.PlanType == "year" ? DefPriceYear : DefPriceGeneric), price);

    // Статус главного слота: из конфига, иначе «Готов к подключению».
    public static string StatusText(HomeOfferConfig? c) =>
        NotBlank(c?.Status) ?? DefStatus;

    // Оффер показывается, когда он включён, подписки нет, API без ошибки,
    // главная кнопка — «payment» и tariffsAccept не выставлен.
    public static bool IsOfferState(HomeOfferConfig? c, bool subscriptionActive, bool apiError,
        string? mainBtnType, bool tariffsAccept) =>
        IsEnabled(c) && !subscriptionActive && !apiError && mainBtnType == "payment" && !tariffsAccept;
}
