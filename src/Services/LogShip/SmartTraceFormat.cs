/*
 * Builds smart_trace lines as the kind followed by " key=value" for each field, in the given
 * order, with Value formatting each value. Value uses invariant culture: bools become 1 or 0,
 * doubles and floats are rounded to whole numbers, TimeSpans become whole milliseconds, null,
 * empty and non-finite values become "-", and spaces become '_'.
 */
using System;
using System.Globalization;
using System.Text;

namespace TalriRia.Services.LogShip
{
    /// <summary>
    /// Каноническая строка smart_trace: <c>kind k=v …</c>; пробелы в значениях
    /// заменяются на '_', пустые значения и null — на '-'.
    /// </summary>
    public static class SmartTraceFormat
    {
        public const string Event = "smart_trace";

        /// <summary>kind k=v… в исходном порядке пар; поля никогда не теряются.</summary>
        public static string Line(string kind, params (string Key, object? Value)[] fields)
        {
            var sb = new StringBuilder(kind);
            foreach (var (key, value) in fields)
                sb.Append(' ').Append(key).Append('=').Append(Value(value));
            return sb.ToString();
        }

        public static string Value(object? v)
        {
            // Specific cases come before IFormattable so they keep their own format. Math.Round
            // rounds to even, so 2.5 gives "2" and 3.5 gives "4". TimeSpan 1.5 s gives "1500".
            return v switch
            {
                bool b => b ? "1" : "0",
                double d => double.IsFinite(d) ? Math.Round(d).ToString("0", CultureInfo.InvariantCulture) : "-",
                float f => float.IsFinite(f) ? Math.Round((double)f).ToString("0", CultureInfo.InvariantCulture) : "-",
                TimeSpan t => ((long)t.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
                null => "-",
                string s => s.Length == 0 ? "-" : s.Replace(' ', '_'),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture).Replace(' ', '_'),
                _ => v.ToString() is { Length: > 0 } str ? str.Replace(' ', '_') : "-",
            };
        }
    }
}
