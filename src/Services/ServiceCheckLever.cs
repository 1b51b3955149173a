using System.Text.Json;

namespace TalriRia.Services;

/// <summary>Конфиг, который клиент кладёт на своё сохранение сервера: включён ли рычаг и что в нём лежит.</summary>
public static class ServiceCheckLever {
    /// <summary>JSON для сохранения; для выключенного конфига <c>null</c>.</summary>
    public static string? Remember(ServiceCheckConfig? config) {
        // A null config, or one whose Enabled is null or false, is not stored at all.
        if (config is not { Enabled: true }) return null;
        return ServiceCheckConfigSafeConverter.ToJson(config);
    }

    /// <summary>Сохранённый конфиг, который реально действует, или <c>null</c>.</summary>
    public static ServiceCheckConfig? Restore(string? stored) {
        // Blank or malformed JSON, a non-object root and configs not explicitly enabled all give
        // null. Parse exceptions are swallowed.
        if (string.IsNullOrWhiteSpace(stored)) return null;
        try {
            using var document = JsonDocument.Parse(stored);
            var config = ServiceCheckConfigSafeConverter.FromElement(document.RootElement);
            return config is { Enabled: true } ? config : null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Each of these helpers parses the stored string again.
    /// </summary>
    public static bool Enabled(string? stored) => Restore(stored) is not null;
    public static ServiceCheckSettings Settings(string? stored) => ServiceCheckRule.Settings(Restore(stored));
    public static IReadOnlyList<ServiceCheckItem> Items(string? stored) => ServiceCheckRule.Items(Restore(stored));
    public static bool EntryPill(string? stored) => Restore(stored) is { } config && ServiceCheckRule.EntryPill(config.EntryStyle);
}
