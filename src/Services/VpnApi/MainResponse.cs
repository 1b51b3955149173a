/*
 * Holds server-sent text overrides for a status card and four problem dialogs, plus a converter
 * for SmartStatusConfig that tolerates a value that is not an object. The converter buffers the
 * whole value into a JsonDocument and returns null for anything that is not an object. Otherwise
 * it deserializes the value with the caller's options and turns any exception into null. Writing
 * emits JSON null or the normal serialization.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalriRia.Models;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Тексты. Null-поле = использовать дефолт клиента.
    /// </summary>
    public class SmartStatusTexts
    {
        // Статус на заголовке карточки.
        [JsonPropertyName("status_checking")] public string StatusChecking { get; set; }
        /// <summary>
        /// None of these properties has an initializer, so both an absent key and a JSON null leave
        /// it null.
        /// </summary>
        [JsonPropertyName("status_repairing")] public string StatusRepairing { get; set; }
        [JsonPropertyName("status_rechecking")] public string StatusRechecking { get; set; }
        [JsonPropertyName("status_protected")] public string StatusProtected { get; set; }
        [JsonPropertyName("status_connected")] public string StatusConnected { get; set; }
        [JsonPropertyName("status_refreshing")] public string StatusRefreshing { get; set; }
        [JsonPropertyName("status_refresh_ok")] public string StatusRefreshOk { get; set; }
        /// <summary>
        /// The four problem statuses use the same suffixes (our_side, whitelist, no_internet,
        /// sub_expired) as the four dialog groups below.
        /// </summary>
        [JsonPropertyName("status_problem_our_side")] public string StatusProblemOurSide { get; set; }
        [JsonPropertyName("status_problem_whitelist")] public string StatusProblemWhitelist { get; set; }
        [JsonPropertyName("status_problem_no_internet")] public string StatusProblemNoInternet { get; set; }
        [JsonPropertyName("status_problem_sub_expired")] public string StatusProblemSubExpired { get; set; }

        // Диалоги: заголовок, сообщение, основная и вторая кнопки.
        [JsonPropertyName("dlg_our_side_title")] public string DlgOurSideTitle { get; set; }
        [JsonPropertyName("dlg_our_side_message")] public string DlgOurSideMessage { get; set; }
        [JsonPropertyName("dlg_our_side_primary")] public string DlgOurSidePrimary { get; set; }
        [JsonPropertyName("dlg_our_side_secondary")] public string DlgOurSideSecondary { get; set; }
        /// <summary>
        /// Each problem has four keys in the same order (title, message, primary button, secondary
        /// button), which makes 16 dialog strings in all.
        /// </summary>
        [JsonPropertyName("dlg_whitelist_title")] public string DlgWhitelistTitle { get; set; }
        [JsonPropertyName("dlg_whitelist_message")] public string DlgWhitelistMessage { get; set; }
        [JsonPropertyName("dlg_whitelist_primary")] public string DlgWhitelistPrimary { get; set; }
        [JsonPropertyName("dlg_whitelist_secondary")] public string DlgWhitelistSecondary { get; set; }
        [JsonPropertyName("dlg_no_internet_title")] public string DlgNoInternetTitle { get; set; }
        [JsonPropertyName("dlg_no_internet_message")] public string DlgNoInternetMessage { get; set; }
        [JsonPropertyName("dlg_no_internet_primary")] public string DlgNoInternetPrimary { get; set; }
        [JsonPropertyName("dlg_no_internet_secondary")] public string DlgNoInternetSecondary { get; set; }
        [JsonPropertyName("dlg_sub_expired_title")] public string DlgSubExpiredTitle { get; set; }
        [JsonPropertyName("dlg_sub_expired_message")] public string DlgSubExpiredMessage { get; set; }
        [JsonPropertyName("dlg_sub_expired_primary")] public string DlgSubExpiredPrimary { get; set; }
        [JsonPropertyName("dlg_sub_expired_secondary")] public string DlgSubExpiredSecondary { get; set; }
    }

    /// <summary>
    /// Dual format (object/null) → SmartStatusConfig. Не объект или ошибка разбора → null.
    /// </summary>
    public class SmartStatusSafeConverter : JsonConverter<SmartStatusConfig>
    {
        public override SmartStatusConfig Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue reads the entire value, object or not, so the outer reader is already
            // positioned after it before any early return.
            using var doc = JsonDocument.ParseValue(ref reader);
            // A string, number, array or boolean here yields null rather than an error.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // The caller's options are passed through, so its naming policy and registered
            // converters apply to the nested read, and any exception from that read becomes null.
            try { return JsonSerializer.Deserialize<SmartStatusConfig>(doc.RootElement, options); }
            catch { return null; }
        }

        public override void Write(Utf8JsonWriter writer, SmartStatusConfig value, JsonSerializerOptions options)
        {
            // A null config is written as JSON null, which Read maps back to null.
            if (value == null) { writer.WriteNullValue(); return; }
            JsonSerializer.Serialize(writer, value, options);
        }
    }


}
