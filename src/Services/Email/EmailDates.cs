/*
 * Formats day-month-year strings with Russian genitive month names and returns the input unchanged
 * when it cannot be parsed.
 */
using System;
using System.Globalization;

namespace TalriRia.Services.Email;

/// <summary>Даты как на сайте: русские подписи месяцев.</summary>
public static class EmailDates
{
    private static readonly string[] MonthsGenitive =
    {
        "января", "февраля", "марта", "апреля", "мая", "июня",
        "июля", "августа", "сентября", "октября", "ноября", "декабря",
    };

    private static (int d, int m, int y)? Parse(string? dateString)
    {
        // Expects exactly three '-'-separated integers in day, month, year order. The month must
        // be 1 to 12, while day and year are not range-checked.
        var p = dateString?.Split('-');
        if (p is null || p.Length != 3) return null;
        if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var d)) return null;
        if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) || m is < 1 or > 12) return null;
        if (!int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)) return null;
        return (d, m, y);
    }

    public static string FormatDateLong(string? dateString)
    {
        var p = Parse(dateString);
        // The day is printed as the parsed integer, so "05" appears as "5". The month name comes
        // from the table at index month minus one.
        return p is null ? dateString! : $"{p.Value.d} {MonthsGenitive[p.Value.m - 1]} {p.Value.y}";
    }

    public static string FormatDayMonth(string? dateString)
    {
        var p = Parse(dateString);
        return p is null ? dateString! : $"{p.Value.d} {MonthsGenitive[p.Value.m - 1]}";
    }
}
