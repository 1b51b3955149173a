using System.Text;

namespace TalriRia.Services.Email;

/// <summary>
/// Оставляет только цифры, ввод обрезается по length.
///
/// Пробелы, дефисы, неразрывные пробелы, табуляция и переводы строк отбрасываются
/// (их набирают между цифрами: «123 456», «123-456»).
///
/// Любой другой символ (буква, скобка, +, =) — отказ, возвращается null.
/// </summary>
public static class EmailCodeInputRule
{
    /// <summary>
    /// Null input gives an empty string. Non-ASCII decimal digits are converted to ASCII through
    /// GetNumericValue.
    /// </summary>
    public static string? Digits(string? value, int length)
    {
        var src = value ?? "";
        var sb = new StringBuilder(src.Length);
        foreach (var c in src)
        {
            switch (c)
            {
                case ' ' or '-' or '\u00A0' or '\t' or '\r' or '\n':
                    continue;
            }
            if (!char.IsDigit(c)) return null;
            var d = (int)char.GetNumericValue(c);
            // Guards against digit characters whose numeric value falls outside 0–9.
            if (d is < 0 or > 9) return null;
            sb.Append((char)('0' + d));
        }
        var res = sb.ToString();
        // Extra digits are dropped rather than rejected, so "1234567" with length 6 gives
        // "123456".
        return res.Length <= length ? res : res[..length];
    }
}
