/*
 * Describes the server's JSON replies so System.Text.Json can bind them. A success flag and a
 * message wrap a payload, and the main payload nests home-screen settings, tariffs, the
 * subscriber's billing state and several optional feature blocks. Snake_case wire names are pinned
 * with JsonPropertyName, while members without the attribute are matched by whatever naming the
 * caller's JsonSerializerOptions apply. Sections typed as JsonElement keep their subtree as raw
 * JSON to be read later. A few properties carry their own converters, which take over reading for
 * that property only. Nullable members let an absent key be told apart from zero or false.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalriRia.Models;
using TalriRia.Services.Avatar;
using TalriRia.Services.Email;
using TalriRia.Services.ServerPage;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services
{
    /// <summary>
    /// Generic reply envelope. Because T is unconstrained, T? only adds nullability for reference
    /// types. For a value type such as int, Data is plain int and reads 0 when the key is absent,
    /// so Success has to be checked before Data is trusted.
    /// </summary>
    public class ResponseWithData<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T? Data { get; set; }
    }

    /// <summary>
    /// Has the same three members as ResponseWithData, with the payload type fixed to
    /// MainResponseData.
    /// </summary>
    public class MainResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public MainResponseData? Data { get; set; }
    }

    public class MainResponseData
    {
        public MainInfoData? Main { get; set; }
        public TariffsData? Tariffs { get; set; }
        /// <summary>
        /// Every section here is nullable and stays null when its key is missing rather than
        /// becoming an empty object, so each block needs a null check before use.
        /// </summary>
        [JsonPropertyName("service_user")] public ServiceUserData? ServiceUser { get; set; }
        [JsonPropertyName("payment_sub_status")] public string? PaymentSubStatus { get; set; }
        [JsonPropertyName("faq")] public List<FaqItem>? Faq { get; set; }
        [JsonPropertyName("info")] public InfoAlert? Info { get; set; }
        [JsonPropertyName("routing")] public RoutingConfig? Routing { get; set; }
        [JsonPropertyName("sub_panel")] public SubPanel? SubPanel { get; set; }
        [JsonPropertyName("email")] public EmailConfig? Email { get; set; }
        /// <summary>
        /// Nullable, so a reply that omits sub_active gives null rather than false, which keeps
        /// "not reported" apart from "inactive".
        /// </summary>
        [JsonPropertyName("sub_active")] public bool? SubActive { get; set; }
        [JsonPropertyName("sub_expire_ts")] public long? SubExpireTs { get; set; }
        [JsonPropertyName("server_time")] public long? ServerTime { get; set; }

        [JsonPropertyName("server_change_auto_reconnect")] public bool? ServerChangeAutoReconnect { get; set; }

        // Support chat overrides; null keeps the built-in chat.
        [JsonPropertyName("support_config")] public SupportConfig? SupportConfig { get; set; }

        // Device-side smart policy bits, read through a tolerant converter.
        [JsonPropertyName("smart_status")]
        [JsonConverter(typeof(SmartStatusSafeConverter))]
        public SmartStatusConfig? SmartStatus { get; set; }
        // Net-profile projection, read through a tolerant converter.
        [JsonPropertyName("net_profile")]
        [JsonConverter(typeof(NetProfileSafeConverter))]
        public NetProfile? NetProfile { get; set; }
    }

    public class MainInfoData
    {
        /// <summary>
        /// Subtrees typed JsonElement? are not bound to classes; the raw JSON is kept, and a
        /// missing key leaves the property null. NetGuard and the other members below that lack
        /// JsonPropertyName match keys through the serializer options' naming, not a fixed name.
        /// </summary>
        [JsonPropertyName("desync")] public JsonElement? Desync { get; set; }
        // Raw network-tuning object.
        public JsonElement? NetGuard { get; set; }
        // Raw probe-target roster.
        public JsonElement? NetProbe { get; set; }
        public JsonElement? KeyDeleteRow { get; set; }
        public JsonElement? Logs { get; set; }
        // Server-driven home-screen offer.
        public HomeOfferConfig? HomeOffer { get; set; }
        public RenewalNudgeConfig? RenewalNudges { get; set; }
        // Server-orchestrated store view; null means the key was absent.
        public ProfilePageSpec? ProfilePage { get; set; }
        public JsonElement? ProfileProxies { get; set; }

        /// <summary>
        /// The converter attribute replaces the default reader for Avatar alone. No
        /// JsonPropertyName is set, so the key name again comes from the options.
        /// </summary>
        [JsonConverter(typeof(AvatarInfoSafeConverter))]
        public AvatarInfo? Avatar { get; set; }

        // Returning-visitor service check, read through a tolerant converter.
        [JsonConverter(typeof(ServiceCheckConfigSafeConverter))]
        public ServiceCheckConfig? ServiceCheck { get; set; }

        [JsonPropertyName("alert_message")] public string? AlertMessage { get; set; }
        [JsonPropertyName("key_data")] public string? KeyData { get; set; }
        [JsonPropertyName("key_ip")] public string? KeyIp { get; set; }
        [JsonPropertyName("main_btn")] public string? MainBtn { get; set; }
        [JsonPropertyName("main_btn_text")] public string? MainBtnText { get; set; }
        [JsonPropertyName("main_btn_link")] public string? MainBtnLink { get; set; }
        [JsonPropertyName("main_title")] public string? MainTitle { get; set; }
        [JsonPropertyName("main_text")] public string? MainText { get; set; }
        [JsonPropertyName("second_btn_link")] public string? SecondBtnLink { get; set; }
        [JsonPropertyName("second_btn_text")] public string? SecondBtnText { get; set; }
        [JsonPropertyName("second_btn_type")] public string? SecondBtnType { get; set; }
        /// <summary>
        /// Unlike its neighbours this flag is a plain bool, so a missing key reads as false and
        /// cannot be told apart from an explicit false.
        /// </summary>
        [JsonPropertyName("second_btn_visible")] public bool SecondBtnVisible { get; set; }
        [JsonPropertyName("sub")] public string? Sub { get; set; }
        [JsonPropertyName("support_link_api")] public string? SupportLinkApi { get; set; }
        /// <summary>
        /// The wire key conditions_link binds to a property with an Api suffix, so a rename on
        /// either side must keep the attribute in step.
        /// </summary>
        [JsonPropertyName("conditions_link")] public string? ConditionsLinkApi { get; set; }
        [JsonPropertyName("switch")] public string? Switch { get; set; }
        [JsonPropertyName("geop")] public bool? Geop { get; set; }
        [JsonPropertyName("geoip_version")] public string? GeoipVersion { get; set; }
    }

    public class TariffsData
    {
        /// <summary>
        /// Accept and StorePageEnabled are plain bools that default to false when absent, while
        /// AgreeReccur is nullable and stays null.
        /// </summary>
        [JsonPropertyName("accept")] public bool Accept { get; set; }
        [JsonPropertyName("agree_reccur")] public bool? AgreeReccur { get; set; }
        [JsonPropertyName("plans")] public PlanInfo[]? Plans { get; set; }
        [JsonPropertyName("depend")] public TariffDependData? Depend { get; set; }
        [JsonPropertyName("labels")] public string[]? Labels { get; set; }
        [JsonPropertyName("store_page_enabled")] public bool StorePageEnabled { get; set; }
    }

    public class TariffDependData
    {
        [JsonPropertyName("papi")] public string? Papi { get; set; }
        [JsonPropertyName("title_label")] public string? TitleLabel { get; set; }
        [JsonPropertyName("description_label")] public string? DescriptionLabel { get; set; }
        [JsonPropertyName("about_view")] public string? AboutView { get; set; }
        [JsonPropertyName("about_view_2")] public string? AboutView2 { get; set; }
        [JsonPropertyName("price")] public string? Price { get; set; }
        [JsonPropertyName("main1_text")] public string? Main1Text { get; set; }
        [JsonPropertyName("main2_text")] public string? Main2Text { get; set; }
        [JsonPropertyName("choose1_text")] public string? Choose1Text { get; set; }
        [JsonPropertyName("choose2_text")] public string? Choose2Text { get; set; }
    }

    public class ServiceUserData
    {
        [JsonPropertyName("available")] public bool Available { get; set; }
        [JsonPropertyName("is_active")] public bool IsActive { get; set; }
        [JsonPropertyName("plan_name")] public string? PlanName { get; set; }
        [JsonPropertyName("price_text")] public string? PriceText { get; set; }
        [JsonPropertyName("next_payment_date")] public string? NextPaymentDate { get; set; }
        [JsonPropertyName("days_until_payment")] public string? DaysUntilPayment { get; set; }
        /// <summary>
        /// DaysUntilPayment arrives as text, while this field and TotalDaysInPeriod carry numbers.
        /// Both ints are nullable, so arithmetic on them needs a null check first.
        /// </summary>
        [JsonPropertyName("days_until_payment_number")] public int? DaysUntilPaymentNumber { get; set; }
        [JsonPropertyName("total_days_in_period")] public int? TotalDaysInPeriod { get; set; }
        [JsonPropertyName("payment_history")] public PaymentHistoryData[]? PaymentHistory { get; set; }
    }

    /// <summary>
    /// Every field is a string, date and amount included, so nothing is parsed or validated while
    /// the reply is read; values keep whatever format the server sent.
    /// </summary>
    public class PaymentHistoryData
    {
        [JsonPropertyName("date")] public string? Date { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("amount")] public string? Amount { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
    }
}
