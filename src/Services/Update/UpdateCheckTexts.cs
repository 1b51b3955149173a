/*
 * Supplies the texts of the update-check row, letting the backend replace any of four known keys
 * while the other keys keep their built-in defaults. Apply installs a completely new override map
 * each time. The properties read it on every access, so new texts take effect as soon as the next
 * block is applied.
 */
using System.Text.Json;

namespace TalriRia.Services.Update;

/// <summary>
/// Тексты строки «Проверить обновления»: переопределяются непустыми строками из update-блока
/// ответа, иначе используются встроенные фолбеки.
/// </summary>
public static class UpdateCheckTexts
{
    /// <summary>Ключи update-блока — белый список переопределений.</summary>
    public static readonly IReadOnlyList<string> Keys = new[] { "update_checking", "update_latest", "update_check_failed", "update_later" };

    private static readonly object Lock = new();
    /// <summary>
    /// Replaced as a whole, never edited in place, so Text never sees a half-built map. An Apply
    /// with a missing or non-object block clears all overrides.
    /// </summary>
    private static Dictionary<string, string> _overrides = new(); // только непустые тексты ключей Keys

    /// <summary>
    /// Применяет update-блок: берутся только непустые строковые значения ключей Keys;
    /// отсутствующие, нестроковые и пустые значения возвращают фолбек.
    /// </summary>
    public static void Apply(JsonElement? raw)
    {
        var found = new Dictionary<string, string>();
        if (raw is { ValueKind: JsonValueKind.Object } upd)
            foreach (var k in Keys)
                if (upd.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String)
                {
                    var s = p.GetString();
                    // Example: '  Checking  ' is stored as 'Checking', while '   ' is skipped and
                    // that key keeps its fallback.
                    if (s != null && s.Trim().Length > 0) found[k] = s.Trim();
                }
        lock (Lock) _overrides = found;
    }

    // Из переопределения (только непустые, Apply) — иначе фолбек.
    private static string Text(string key, string fallback) { lock (Lock) return _overrides.TryGetValue(key, out var v) ? v : fallback; }

    public static string Checking => Text("update_checking", "Проверяем обновления…");
    public static string Latest => Text("update_latest", "У вас последняя версия");
    public static string Failed => Text("update_check_failed", "Не удалось проверить. Попробуйте позже");
    public static string Later => Text("update_later", "Позже");
}
