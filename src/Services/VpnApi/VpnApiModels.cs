using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Custom JsonConverter for SupportConfig that safely handles non-object types
    /// Returns null instead of throwing exception when encountering non-object JSON
    /// </summary>
    public class SupportConfigSafeConverter : System.Text.Json.Serialization.JsonConverter<SupportConfig>
    {
        public override SupportConfig? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            // Parse the JSON value as a document to check its type
            using (var doc = System.Text.Json.JsonDocument.ParseValue(ref reader))
            {
                // Check if it's an object
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    // Return null for non-object types (arrays, strings, numbers, booleans, null)
                    return null;
                }

                // It's an object, deserialize normally
                try
                {
                    return System.Text.Json.JsonSerializer.Deserialize<SupportConfig>(doc.RootElement, options);
                }
                catch
                {
                    // If deserialization fails, return null
                    return null;
                }
            }
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, SupportConfig? value, System.Text.Json.JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            System.Text.Json.JsonSerializer.Serialize(writer, value, options);
        }
    }

    /// <summary>
    /// Custom JsonConverter for SubPanel that safely handles non-object types
    /// Returns null instead of throwing exception when encountering non-object JSON
    /// </summary>
    public class SubPanelSafeConverter : System.Text.Json.Serialization.JsonConverter<SubPanel>
    {
        public override SubPanel? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            // Parse the JSON value as a document to check its type
            using (var doc = System.Text.Json.JsonDocument.ParseValue(ref reader))
            {
                // Check if it's an object
                if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    // Return null for non-object types (arrays, strings, numbers, booleans, null)
                    return null;
                }

                // It's an object, deserialize normally
                try
                {
                    return System.Text.Json.JsonSerializer.Deserialize<SubPanel>(doc.RootElement, options);
                }
                catch
                {
                    // If deserialization fails, return null
                    return null;
                }
            }
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, SubPanel? value, System.Text.Json.JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            System.Text.Json.JsonSerializer.Serialize(writer, value, options);
        }
    }

    /// <summary>
    /// Тарифы
    /// Kotlin: TariffsConfig.kt
    /// </summary>
    public class TariffsConfig
    {
        [JsonPropertyName("plans")]
        public List<PlanInfo> Plans { get; set; } = new List<PlanInfo>();

        [JsonPropertyName("accept")]
        public bool Accept { get; set; }

        [JsonPropertyName("agree_reccur")]
        public bool? AgreeReccur { get; set; }

        [JsonPropertyName("depend")]
        public TariffDepend? Depend { get; set; }

        [JsonPropertyName("labels")]
        public List<string>? Labels { get; set; }

        /// <summary>Feature flag for store page via StOpen API.</summary>
        [JsonPropertyName("store_page")]
        public StorePageConfig? StorePage { get; set; }
    }

    /// <summary>
    /// Серверный флаг доступности раздела магазина.
    /// </summary>
    public class StorePageConfig
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }
    }

    public class StOpenResponse
    {
        [JsonPropertyName("result")]
        public int Result { get; set; }

        [JsonPropertyName("store")]
        public int Store { get; set; }

        [JsonPropertyName("link")]
        public string? Link { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// Кастомные тексты
    /// Kotlin: TariffDepend.kt
    /// </summary>
    public class TariffDepend
    {
        [JsonPropertyName("papi")]
        public string PAPI { get; set; } = string.Empty;

        [JsonPropertyName("title_label")]
        public string TitleLabel { get; set; } = string.Empty;

        [JsonPropertyName("description_label")]
        public string DescriptionLabel { get; set; } = string.Empty;

        [JsonPropertyName("about_view")]
        public string AboutView { get; set; } = string.Empty;

        [JsonPropertyName("about_view_2")]
        public string AboutView2 { get; set; } = string.Empty;

        [JsonPropertyName("price")]
        public string Price { get; set; } = string.Empty;

        [JsonPropertyName("main1_text")]
        public string? Main1Text { get; set; }

        [JsonPropertyName("main2_text")]
        public string? Main2Text { get; set; }

        [JsonPropertyName("choose1_text")]
        public string? Choose1Text { get; set; }

        [JsonPropertyName("choose2_text")]
        public string? Choose2Text { get; set; }
    }

    /// <summary>
    /// Генерация ключа
    /// Kotlin: GetKeyResponse.kt
    /// </summary>
    public class GetKeyResponse
    {
        [JsonPropertyName("keyData")]
        public string? KeyData { get; set; }

        [JsonPropertyName("result")]
        public int Result { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        public bool IsError()
        {
            // Проверяем, что это ошибка (result == 500) или result != 0 и keyData == null
            return Result == 500 || (Result != 0 && string.IsNullOrEmpty(KeyData));
        }

        public string GetErrorMessage()
        {
            if (!string.IsNullOrEmpty(Message))
                return Message;
            if (!string.IsNullOrEmpty(Title))
                return Title;
            return "Неизвестная ошибка";
        }
    }

    /// <summary>
    /// Смена сервера
    /// Kotlin: ChangeServerResponse.kt
    /// </summary>
    public class ChangeServerResponse
    {
        [JsonPropertyName("keyData")]
        public string? KeyData { get; set; }

        [JsonPropertyName("result")]
        public int Result { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        public bool IsError()
        {
            // Проверяем, что это ошибка (result == 500) или result != 0 и keyData == null
            return Result == 500 || (Result != 0 && string.IsNullOrEmpty(KeyData));
        }

        public string GetErrorMessage()
        {
            if (!string.IsNullOrEmpty(Message))
                return Message;
            if (!string.IsNullOrEmpty(Title))
                return Title;
            return "Неизвестная ошибка";
        }
    }

    /// <summary>
    /// Активация тарифа
    /// Kotlin: ActivateModeResponse.kt
    /// </summary>
    public class ActivateModeResponse
    {
        [JsonPropertyName("result")]
        public int Result { get; set; }

        [JsonPropertyName("link")]
        public string? Link { get; set; }

        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        public bool IsSuccess()
        {
            return Result == 200;
        }

        public string GetErrorMessage()
        {
            if (!string.IsNullOrEmpty(Message))
                return Message;
            if (!string.IsNullOrEmpty(Title))
                return Title;
            return "Не удалось активировать тариф";
        }
    }



    /// <summary>
    /// Данные подписки
    /// Kotlin: SubscriptionData.kt
    /// </summary>
    public class SubscriptionData
    {
        [JsonPropertyName("plan_name")]
        public string? PlanName { get; set; }

        [JsonPropertyName("price")]
        public string? Price { get; set; }

        [JsonPropertyName("billing_period")]
        public string? BillingPeriod { get; set; }

        [JsonPropertyName("next_billing_date")]
        public long? NextBillingDateTimestamp { get; set; }

        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        [JsonPropertyName("cancelled_date")]
        public long? CancelledDateTimestamp { get; set; }
    }

    /// <summary>
    /// Ответ сервера на запрос версии приложения: свежая версия приложения и, при
    /// необходимости, инструкция по обновлению.
    /// </summary>
    public class CheckAppVersionResponse
    {
        [JsonPropertyName("update")]
        public UpdateInfo? Update { get; set; }

        [JsonPropertyName("request")]
        public string? Request { get; set; }
    }

    /// <summary>
    /// Инструкция по обновлению приложения, вложенная в ответ о версии.
    /// </summary>
    public class UpdateInfo
    {
        [JsonPropertyName("update_type")]
        public string? UpdateType { get; set; }

        [JsonPropertyName("update_title")]
        public string? UpdateTitle { get; set; }

        [JsonPropertyName("update_message")]
        public string? UpdateMessage { get; set; }

        [JsonPropertyName("update_main_button")]
        public string? UpdateMainButton { get; set; }

        [JsonPropertyName("update_later_button")]
        public string? UpdateLaterButton { get; set; }

        [JsonPropertyName("update_text_after_button")]
        public string? UpdateTextAfterButton { get; set; }

        [JsonPropertyName("update_link")]
        public string? UpdateLink { get; set; }

        [JsonPropertyName("update_mode")]
        public string? UpdateMode { get; set; }

        /// <summary>Обновлять прямо в приложении через MSI-установщик.</summary>
        [JsonPropertyName("in_app_update")]
        public bool? InAppUpdate { get; set; }

        /// <summary>Прямая ссылка на MSI-установщик.</summary>
        [JsonPropertyName("msi_url")]
        public string? MsiUrl { get; set; }

        /// <summary>SHA-256 MSI в hex.</summary>
        [JsonPropertyName("msi_sha256")]
        public string? MsiSha256 { get; set; }

        /// <summary>Ожидаемый размер MSI в байтах.</summary>
        [JsonPropertyName("size")]
        public long? Size { get; set; }

        /// <summary>Целевая версия обновления.</summary>
        [JsonPropertyName("target_version")]
        public string? TargetVersion { get; set; }

        /// <summary>Идентификатор инструкции обновления.</summary>
        [JsonPropertyName("update_id")]
        public string? UpdateId { get; set; }

        /// <summary>The block's other keys, e.g. the update-check row's texts (UpdateCheckTexts).</summary>
        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? Other { get; set; }
    }

}
