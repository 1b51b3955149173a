/*
 * Describes the subscription panel, its single call-to-action and the support screen settings as
 * plain JSON-mapped classes. Initializers decide what an absent key means: most strings become
 * empty, State and PaymentHistory stay null, PrimaryCta gets the action none, and support buttons
 * stay visible.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Блок «Моя подписка» — опциональный, приходит в ответе api.php (поле sub_panel).
    /// Даты — unix-секунды; форматирует клиент.
    /// </summary>
    public class SubPanel
    {
        /// <summary>active | expired | grace | cancelling | none</summary>
        [JsonPropertyName("state")] public string State { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("subtitle")] public string Subtitle { get; set; } = "";
        [JsonPropertyName("plan_name")] public string PlanName { get; set; } = "";
        [JsonPropertyName("price")] public string Price { get; set; } = "";
        [JsonPropertyName("billing_period")] public string BillingPeriod { get; set; } = "";
        /// <summary>
        /// These are nullable, so an absent or null date stays null instead of becoming 0, which
        /// would mean the Unix epoch.
        /// </summary>
        [JsonPropertyName("valid_until")] public long? ValidUntil { get; set; }
        [JsonPropertyName("next_billing_date")] public long? NextBillingDate { get; set; }
        [JsonPropertyName("auto_renew")] public bool AutoRenew { get; set; }
        [JsonPropertyName("can_cancel")] public bool CanCancel { get; set; }
        [JsonPropertyName("payment_history")] public List<PaymentHistoryData> PaymentHistory { get; set; }
        /// <summary>
        /// Only an absent key gets this default CTA; an explicit JSON null for primary_cta leaves
        /// the property null.
        /// </summary>
        [JsonPropertyName("primary_cta")] public SubPanelCta PrimaryCta { get; set; } = new();
        [JsonPropertyName("note")] public string Note { get; set; } = "";
        [JsonPropertyName("texts")] public Dictionary<string, string>? Texts { get; set; }
    }

    /// <summary>Одна CTA action: renew|buy|open_cabinet|none; link — готовый URL.</summary>
    public class SubPanelCta
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("action")] public string Action { get; set; } = "none";
        [JsonPropertyName("link")] public string Link { get; set; } = "";
    }

    /// <summary>
    /// Настройки экрана поддержки из ответа API: быстрые ответы и видимость кнопок.
    /// </summary>
    public class SupportConfig
    {
        [JsonPropertyName("quick_replies")] public List<SupportQuickReply> QuickReplies { get; set; } = new();
        /// <summary>
        /// All three buttons default to true, so a config that omits a key still shows that button,
        /// and only an explicit false hides it.
        /// </summary>
        [JsonPropertyName("manage_subscription_button")] public bool ManageSubscriptionButton { get; set; } = true;
        [JsonPropertyName("telegram_button")] public bool TelegramButton { get; set; } = true;
        [JsonPropertyName("operator_button")] public bool OperatorButton { get; set; } = true;
    }

    /// <summary>
    /// One quick reply, in which Id, Label and Query all default to empty strings when their keys
    /// are missing.
    /// </summary>
    public class SupportQuickReply
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("label")] public string Label { get; set; } = "";
        [JsonPropertyName("query")] public string Query { get; set; } = "";
    }
}
