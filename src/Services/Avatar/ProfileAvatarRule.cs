/*
 * Assigns each email address a stable avatar look: a pair of colours and an uppercase initial. The
 * address is normalized through AvatarRule.Normalized, hashed with StableHash, and the hash modulo
 * the size of Pairs picks a colour pair. Guests without an address get a fixed grey fill for light
 * or dark theme instead.
 */
namespace TalriRia.Services.Avatar;

public static class ProfileAvatarRule
{
    /// <summary>
    /// Converts 0–1 channel fractions to bytes by scaling to 255 and rounding.
    /// </summary>
    private static (byte, byte, byte) Rgb(double r, double g, double b) =>
        ((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    /// Фон гостя (#AEAEB2 светлая / #636366 тёмная).
    public static uint GuestFill(bool dark) => dark ? 0xFF636366u : 0xFFAEAEB2u;

    /// FNV-1a (64 бита) по UTF-8 байтам строки — стабилен между запусками.
    public static ulong StableHash(string text)
    {
        ulong hash = 14695981039346656037ul;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            hash ^= b;
            hash *= 1099511628211ul;
        }
        return hash;
    }

    /// <summary>
    /// With seven entries in Pairs, the index is the hash modulo 7, always in 0–6, and the same
    /// address always gets the same pair.
    /// </summary>
    public static int PairIndex(string email) =>
        (int)(StableHash(AvatarRule.Normalized(email)) % (ulong)Pairs.Count);

    /// Первая буква или цифра адреса в верхнем регистре; иначе пусто.
    public static string Letter(string email)
    {
        var normalized = AvatarRule.Normalized(email);
        foreach (var c in normalized)
        {
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        }
        // Reached when the normalized address has no letter or digit, including an empty one.
        return "";
    }

    public static readonly IReadOnlyList<((byte, byte, byte), (byte, byte, byte))> Pairs = new[]
    {
        (Rgb(1, 0.57, 0.55), Rgb(0.84, 0.3, 0.29)),
        (Rgb(1, 0.73, 0.45), Rgb(0.9, 0.52, 0.22)),
        (Rgb(0.78, 0.62, 0.98), Rgb(0.55, 0.39, 0.85)),
        (Rgb(0.55, 0.86, 0.55), Rgb(0.3, 0.65, 0.34)),
        (Rgb(0.44, 0.85, 0.88), Rgb(0.2, 0.62, 0.68)),
        (Rgb(0.45, 0.73, 1), Rgb(0.21, 0.49, 0.88)),
        (Rgb(1, 0.62, 0.78), Rgb(0.87, 0.36, 0.58)),
    };
}
