/*
 * Decides which rows appear in the profile panel. It reads the backend logs flag, picks whether to
 * offer saving or restoring the subscription, and hides the rows that would repeat what the header
 * already shows.
 */
using System.Text.Json;
using TalriRia.Services.Email;

namespace TalriRia.Services.Avatar;

/// <summary>Строки панели «Профиль».</summary>
public static class ProfileRows
{
    /// Флаг show_in_settings: принимается JSON-bool true и строка "true".
    public static bool LogsFlag(JsonElement? logs) =>
        logs is { ValueKind: JsonValueKind.Object } l &&
        l.TryGetProperty("show_in_settings", out var v) &&
        (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));

    /// Отладочная и тестовая сборки видят логи всегда, остальные — по флагу бэкенда.
    public static bool SupportLogsVisible(bool backendFlag, bool debugBuild, bool testerBuild) =>
        debugBuild || testerBuild || backendFlag;

    /// <summary>
    /// Gives None when config is null or disabled, already linked, or linked in this session.
    /// Otherwise it gives Save when SettingsSave is set, or when subscriptionActive if SettingsSave
    /// is null. Restore also needs RestoreByEmail. Example: SettingsSave null, inactive,
    /// RestoreByEmail true, SettingsRestore null gives Restore.
    /// </summary>
    public static ProfileOffer Offer(TalriRia.Services.Email.EmailConfig? config, bool subscriptionActive, bool linkedJustNow) =>
        config is not { Enabled: true } || config.Linked == true || linkedJustNow
            ? ProfileOffer.None
            : (config.SettingsSave ?? subscriptionActive) ? ProfileOffer.Save
            : config.RestoreByEmail && (config.SettingsRestore ?? !subscriptionActive) ? ProfileOffer.Restore
            : ProfileOffer.None;

    /// <summary>
    /// A row is suppressed when the header already presents that offer. The linked row shows only
    /// when the header has no email, and the change row only when it does.
    /// </summary>
    public static FirstBlock Compute(bool headerHasEmail, ProfileOffer offer, bool subscriptionKnown,
        bool changeEnabled, bool linkedRow, bool saveRow, bool restoreRow) =>
        new(
            Hub: subscriptionKnown,
            LinkedRow: !headerHasEmail && linkedRow,
            ChangeRow: headerHasEmail && linkedRow && changeEnabled,
            SaveRow: offer != ProfileOffer.Save && saveRow,
            RestoreRow: offer != ProfileOffer.Restore && restoreRow);

    public readonly record struct FirstBlock(bool Hub, bool LinkedRow, bool ChangeRow, bool SaveRow, bool RestoreRow);
}
