/*
 * Turns tariff plans and an optional home-offer config into the home screen's offer texts, chips
 * and price line, using fixed defaults for blank config fields. Plan tuples go through ParseRub
 * and PlanMonths into ComputePrice, which keeps the cheapest per-month plan. That OfferPrice is
 * then passed to ResolveTexts and PriceLine, where Fill puts it into the chosen template. Without
 * a price, terms and the price line come out null. All members are static and keep no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TalriRia.Services;

/// Тексты и чипы оффера.
public record OfferTexts(
    string Title,
    IReadOnlyList<OfferBenefit> Benefits,
    string Cta,
    string? Terms,
    string Trust);

/// <summary>
/// Чистая логика оффера главной: дефолты, отрисовка чипов, подстановка цены, ресолв текстов.
/// </summary>
public static class HomeOffer
{
    /// <summary>
    /// Title and CTA each have a separate default for the expired state, and ResolveTexts picks
    /// between them with its expired flag.
    /// </summary>
    public const string DefTitle = "Подключите за минуту";
    public const string DefTitleExpired = "Подписка закончилась";
    public const string DefB1 = "Банки, Госуслуги, Ozon без сбоев";
    public const string DefB2 = "Один тап, без настроек";
    public const string DefB3 = "Отмена в любой момент";
    public const string DefCta = "Оформить и включить";
    public const string DefCtaExpired = "Продлить и включить";

    // Плейсхолдеры: {total} / {per_month} / {monthly}; {price} — цена с единицей.
    public const string DefTermsYear =
        "{total} ₽ за год ({per_month} ₽/мес) или {monthly} ₽ помесячно";
    /// <summary>
    /// Chosen when the cheapest plan has type "year" and there is no separate monthly-plan price.
    /// </summary>
    public const string DefTermsYearOnly = "{total} ₽ за год ({per_month} ₽/мес)";
    public const string DefTermsGeneric = "От {per_month} ₽ в месяц";
    public const string DefTrust = "СБП или карта · поддержка 24/7 в приложении";
    public const string DefStatus = "Готов к подключению";
    /// <summary>
    /// PriceLine uses this when the cheapest plan's type is "year", otherwise DefPriceGeneric; a
    /// config PriceLine overrides both.
    /// </summary>
    public const string DefPriceYear =
        "от {price} при оплате за год";
    public const string DefPriceGeneric = "от {price}";

    /// <summary>
    /// IconKey accepts these keys only by exact, case-sensitive match; any other key is replaced by
    /// position.
    /// </summary>
    public static readonly string[] IconKeys =
        { "bank", "zap", "cancel", "support", "globe", "shield", "phone", "wallet", "check" };

    /// <summary>
    /// A null config or an Enabled value other than true counts as disabled.
    /// </summary>
    public static bool IsEnabled(HomeOfferConfig? c) => c?.Enabled == true;

    /// <summary>
    /// "bank" and any unlisted key share the final default entry.
    /// </summary>
    public static string IconPath(string key) => key switch
    {
        "zap" => "M13 2L3 14H12L11 22L21 10H12L13 2Z",
        "cancel" => "M4.2 4.2A2 2 0 0 0 3 6V20A2 2 0 0 0 5 22H19A2 2 0 0 0 20.82 20.82 M21 15.5V6A2 2 0 0 0 19 4H9.5 M16 2V6 M3 10H10 M21 10H15.5 M2 2L22 22",
        "support" => "M3 14H6A2 2 0 0 1 8 16V19A2 2 0 0 1 6 21H5A2 2 0 0 1 3 19V12A9 9 0 0 1 21 12V19A2 2 0 0 1 19 21H18A2 2 0 0 1 16 19V16A2 2 0 0 1 18 14H21",
        "globe" => "M12 2A10 10 0 1 0 12 22A10 10 0 1 0 12 2Z M12 2A14.5 14.5 0 0 0 12 22A14.5 14.5 0 0 0 12 2 M2 12H22",
        "shield" => "M20 13C20 18 16.5 20.5 12.34 21.95A1 1 0 0 1 11.67 21.94C7.5 20.5 4 18 4 13V6A1 1 0 0 1 5 5C7 5 9.5 3.8 11.24 2.28A1.17 1.17 0 0 1 12.76 2.28C14.51 3.81 17 5 19 5A1 1 0 0 1 20 6Z M9 12L11 14L15 10",
        "phone" => "M7 2H17A2 2 0 0 1 19 4V20A2 2 0 0 1 17 22H7A2 2 0 0 1 5 20V4A2 2 0 0 1 7 2Z M12 18H12.01",
        "wallet" => "M19 7V4A1 1 0 0 0 18 3H5A2 2 0 0 0 5 7H20A1 1 0 0 1 21 8V12H18A2 2 0 0 0 18 16H21A1 1 0 0 0 22 15V13A1 1 0 0 0 21 12 M3 5V19A2 2 0 0 0 5 21H20A1 1 0 0 0 21 20V16",
        "check" => "M12 2A10 10 0 1 0 12 22A10 10 0 1 0 12 2Z M9 12L11 14L15 10",
        _ => "M3 22H21 M6 18V11 M10 18V11 M14 18V11 M18 18V11 M12 2L20 7H4Z",
    };

    public static string PriceUnit(int perMonthRub) => $"{perMonthRub} ₽/мес";

    /// Известный иконочный ключ или запасной по порядку чипа.
    public static string IconKey(string? key, int index)
    {
        if (key != null && Array.IndexOf(IconKeys, key) >= 0) return key;
        // Fallback by chip position: the first chip gets "bank", the second "zap", and the third
        // and later "cancel".
        return index switch { 0 => "bank", 1 => "zap", _ => "cancel" };
    }

    /// Цена из строки вида "1 ₽" (запятая или точка как разделитель).
    /// Ноль, отрицательное или нераспознанное значение — нет цены.
    public static double? ParseRub(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Removes regular and non-breaking spaces and the ruble sign, and turns a comma into a
        // point, so "1 490,50 ₽" becomes "1490.50".
        var trimmed = raw!.Replace("\u00A0", "").Replace(" ", "").Replace("₽", "").Replace(",", ".");
        // Invariant culture reads the point as the decimal separator whatever the machine locale
        // is.
        if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) return null;
        // Zero and negative values count as no price, so they never win the cheapest-plan
        // comparison.
        return v > 0d ? v : null;
    }

    /// Длительность плана в месяцах: по типу, иначе по названию.
    public static int PlanMonths(string? type, string? name)
    {
        switch (type)
        {
            case "year": return 12;
            case "three": return 3;
            case "month": return 1;
        }
        // For any other or missing type the name decides, and a name containing "год" in any case
        // means 12 months.
        var lower = (name ?? "").ToLowerInvariant();
        if (lower.Contains("год")) return 12;
        // Otherwise the first digit run gives the count, e.g. "6 месяцев" gives 6; a name with no
        // digits, a zero, or a number too large for int gives 1.
        var match = Regex.Match(lower, "(\\d+)");
        return match.Success && int.TryParse(match.Groups[1].Value, out var n) && n > 0 ? n : 1;
    }

    /// <summary>
    /// Самая низкая цена в месяц среди тарифов; цена месячного тарифа — отдельно, если отличается от итоговой.
    /// </summary>
    public static OfferPrice? ComputePrice(
        IEnumerable<(string? name, string? type, string? price)>? plans)
    {
        if (plans == null) return null;

        OfferPrice? best = null;
        int? monthly = null;
        // Example: ("Год","year","1 200 ₽") and ("Месяц","month","199") give per-month prices of
        // 100 and 199, so the year plan wins with TotalRub 1200 and MonthlyPlanRub 199.
        foreach (var (name, type, price) in plans)
        {
            var raw = ParseRub(price);
            if (raw == null) continue;
            var months = PlanMonths(type, name);
            // If several one-month plans exist, the last one seen sets the monthly price.
            if (months == 1)
                monthly = (int)Math.Round(raw.Value, MidpointRounding.AwayFromZero);
            // Rounds half away from zero, e.g. 1490 / 12 = 124.17 gives 124.
            var perMonth = (int)Math.Round(raw.Value / months, MidpointRounding.AwayFromZero);
            // Strict less-than keeps the earliest plan on a tie. PlanType keeps the raw type, so a
            // plan that counts as yearly only by its name gets null and the generic templates.
            if (best == null || perMonth < best.PerMonthRub)
                best = new OfferPrice(
                    perMonth,
                    string.IsNullOrEmpty(type) ? null : type,
                    (int)Math.Round(raw.Value, MidpointRounding.AwayFromZero),
                    null);
        }
        if (best == null) return null;
        // The monthly price is kept only if it differs from the winner's total, so a cheapest
        // monthly plan is not repeated.
        return best with
        {
            MonthlyPlanRub = monthly is { } m && m != best.TotalRub ? m : null,
        };
    }

    public static string Fill(string template, OfferPrice? price)
    {
        if (price == null) return template;
        // With the example above, DefTermsYear becomes "1200 ₽ за год (100 ₽/мес) или 199 ₽
        // помесячно".
        return template
            .Replace("{price}", PriceUnit(price.PerMonthRub))
            .Replace("{total}", price.TotalRub.ToString(System.Globalization.CultureInfo.InvariantCulture))
            // monthly — цена месячного тарифа, иначе цена в месяц.
            .Replace("{per_month}", price.PerMonthRub.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Replace("{monthly}",
                (price.MonthlyPlanRub ?? price.PerMonthRub).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string? NotBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// Тексты оффера: пустое поле конфига — фиксированный дефолт.
    public static OfferTexts ResolveTexts(
        HomeOfferConfig? c, OfferPrice? price, bool expired)
    {
        var srcList = c?.Benefits?
            .Where(b => !string.IsNullOrWhiteSpace(b?.Text))
            .Select(b => (b!.Icon, b.Text))
            .ToList();
        // Default chips are used only when no config entry with text remains; config and default
        // chips are never mixed.
        var chips = srcList is { Count: > 0 } ? srcList : new List<(string, string)>
        {
            ("bank", DefB1), ("zap", DefB2), ("cancel", DefB3),
        };
        // Shows at most four chips, and unknown icons are replaced by position, e.g. icon "x" on
        // the second chip becomes "zap".
        var benefits = chips.Take(4)
            .Select((b, i) => new OfferBenefit(IconKey(b.Item1, i), b.Item2))
            .ToList();

        // A year plan with a separate monthly price gets the year-or-month template, a year plan
        // alone gets the year-only one, and anything else gets the generic one. Each falls back to
        // its own default.
        var fallbackTermsTmpl = price == null
            ? null
            : price.PlanType == "year" && price.MonthlyPlanRub.HasValue
                ? NotBlank(c?.TermsYear) ?? DefTermsYear
                : price.PlanType == "year"
                    ? NotBlank(c?.TermsYearOnly) ?? DefTermsYearOnly
                    : NotBlank(c?.TermsGeneric) ?? DefTermsGeneric;

        // When expired, a blank expired field falls back to the expired default, not to the
        // regular config title or CTA.
        return new OfferTexts(
            NotBlank(expired ? c?.TitleExpired : c?.Title)
                ?? (expired ? DefTitleExpired : DefTitle),
            benefits,
            NotBlank(expired ? c?.CtaExpired : c?.Cta)
                ?? (expired ? DefCtaExpired : DefCta),
            fallbackTermsTmpl == null ? null : Fill(fallbackTermsTmpl, price),
            NotBlank(c?.Trust) ?? DefTrust);
    }

    /// <summary>
    /// Строка цены по шаблону конфига или дефолту; без цены — null.
    /// </summary>
    public static string? PriceLine(HomeOfferConfig? c, OfferPrice? price)
    {
        if (price == null) return null;
        // A config template applies to every plan type and replaces both defaults.
        var template = NotBlank(c?.PriceLine) ?? (price.PlanType == "year" ? DefPriceYear : DefPriceGeneric);
        return Fill(template, price);
    }

    public static string StatusText(HomeOfferConfig? c) => NotBlank(c?.Status) ?? DefStatus;

    /// Оффер показывается, когда он включён, подписки нет, ошибки API нет и главная кнопка — оплата.
    public static bool IsOfferState(HomeOfferConfig? c, bool subscriptionActive, bool apiError, string mainBtnType, bool tariffsAccept)
        => IsEnabled(c) && !subscriptionActive && !apiError && mainBtnType == "payment" && !tariffsAccept;

}
