/*
 * Holds the app's persisted settings and cached server data as a plain property bag for
 * System.Text.Json, with no logic of its own. Most properties carry an explicit snake_case key, so
 * the stored JSON keys are fixed independently of the C# names. Defaults come from the property
 * initializers and take effect whenever a key is missing from the stored JSON. Several values are
 * JSON text kept as raw strings, while the FAQ list and the support config are typed objects
 * written as nested JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services
{
    /// <summary>
    /// The deserializer builds instances through the implicit parameterless constructor. Every
    /// initializer below is therefore the value a property keeps when its key is absent, and
    /// properties without an initializer keep their type's default.
    /// </summary>
    public class AppSettings
    {
        [JsonPropertyName("support_link_api")]
        public string? SupportLinkApi { get; set; }

        [JsonPropertyName("support_link_api_encrypted")]
        public string? SupportLinkApiEncrypted { get; set; }

        [JsonPropertyName("resolver_state_encrypted")]
        public string? ResolverStateEncrypted { get; set; }

        [JsonPropertyName("health_last_verified_ts")]
        public long HealthLastVerifiedTs { get; set; } = 0;

        /// <summary>
        /// OnboardingShownAt and HasConnectedOnce have no JsonPropertyName. Their stored key
        /// follows the C# name under whatever naming policy the serializer options set, so renaming
        /// either property changes the key and loses the stored value.
        /// </summary>
        public long OnboardingShownAt { get; set; } = 0;
        public bool HasConnectedOnce { get; set; } = false;

        [JsonPropertyName("mode_moved_state")]
        public int ModeMovedState { get; set; } = 0;

        /// <summary>
        /// The "1.0" initializer applies whenever the key is missing, including for a settings file
        /// that has never stored it.
        /// </summary>
        [JsonPropertyName("support_link_api_version")]
        public string SupportLinkApiVersion { get; set; } = "1.0";

        /// <summary>
        /// The JSON key differs from the property name. Renaming the key, not the property, is what
        /// stops values already saved from loading.
        /// </summary>
        [JsonPropertyName("home_offer_debug")]
        public string? HomeOfferDebugJson { get; set; }

        [JsonPropertyName("renewal_expire_ts")]
        public long RenewalExpireTs { get; set; } = 0;

        /// <summary>
        /// Stored under "renewal_stages" despite the property name. Keep the key unchanged, or
        /// existing files will read back as 0.
        /// </summary>
        [JsonPropertyName("renewal_stages")]
        public int RenewalStagesShown { get; set; } = 0;

        /// <summary>
        /// The key is shorter than the property name, and only the key matters for reading existing
        /// files.
        /// </summary>
        [JsonPropertyName("renewal_last_expired")]
        public long RenewalLastExpiredNudgeTs { get; set; } = 0;

        [JsonPropertyName("renewal_step")]
        public int RenewalStep { get; set; } = 0;
        [JsonPropertyName("renewal_step_ts")]
        public long RenewalStepTs { get; set; } = 0;
        /// <summary>
        /// The key "notify_cap_ts" is an abbreviation of the property name. Changing it orphans
        /// previously saved values.
        /// </summary>
        [JsonPropertyName("notify_cap_ts")]
        public long NotifyCapabilityReportedTs { get; set; } = 0;
        /// <summary>
        /// JSON text held as a string under the key "renewal_cfg". It is not parsed here, so its
        /// shape is checked only by whoever reads it.
        /// </summary>
        [JsonPropertyName("renewal_cfg")]
        public string? RenewalNudgesJson { get; set; }

        [JsonPropertyName("home_offer_cache")]
        public string? HomeOfferCacheJson { get; set; }

        /// <summary>
        /// Cached as long with default 0, so a stored 0 and a missing key read back the same.
        /// </summary>
        [JsonPropertyName("sub_expire_ts_cached")]
        public long SubExpireTsCached { get; set; } = 0;

        [JsonPropertyName("server_time_offset_sec_cached")]
        public long ServerTimeOffsetSecCached { get; set; } = 0;

        /// <summary>
        /// Признак что во время работы в фоне (HiddenToTray) пришла
        /// configuration_changed нотификация и нужно показать юзеру
        /// баннер "текущее подключение устарело — переподключиться".
        /// </summary>
        [JsonPropertyName("configuration_changed_while_background")]
        public bool ConfigurationChangedWhileBackground { get; set; } = false;

        // v3.5.0-1.146 — snapshot для юзерского UI прогресса
        // персонализации.
        [JsonPropertyName("current_vpn_key_ip")]
        public string? CurrentVpnKeyIP { get; set; }
        [JsonPropertyName("current_vpn_key_id")]
        public string? CurrentVpnKeyId { get; set; }

        /// <summary>
        /// There is no initializer, so a missing key leaves the enum's zero-valued member.
        /// </summary>
        [JsonPropertyName("theme")]
        public AppTheme Theme { get; set; }

        [JsonPropertyName("last_updated")]
        public DateTime? LastUpdated { get; set; }

        /// <summary>
        /// Nullable, so null means no size was saved and callers need their own fallback. The same
        /// applies to the height and schema below.
        /// </summary>
        [JsonPropertyName("window_width")]
        public double? WindowWidth { get; set; }

        [JsonPropertyName("window_height")]
        public double? WindowHeight { get; set; }

        [JsonPropertyName("window_size_schema")]
        public int? WindowSizeSchema { get; set; }

        [JsonPropertyName("normal_update_last_shown_time")]
        public DateTime? NormalUpdateLastShownTime { get; set; }

        /// <summary>
        /// Because the initializer is -1, a file without this key reads as unknown rather than
        /// false.
        /// </summary>
        [JsonPropertyName("sub_active_cached")]
        public int SubActiveCached { get; set; } = -1;  // -1=unknown, 0=false, 1=true

        [JsonPropertyName("conditions_link_api")]
        public string? ConditionsLinkApi { get; set; }

        /// <summary>
        /// Like the onboarding fields, these two have no JsonPropertyName, so their keys depend on
        /// the C# names.
        /// </summary>
        public string? NetLocalDevice { get; set; }
        public string? NetLocalPeer { get; set; }

        // ─────────── v3.5.0-1.27 ───────────
        [JsonPropertyName("smart_mode_enabled")]
        public bool SmartModeEnabled { get; set; } = false;

        [JsonPropertyName("geop_allowed_by_backend")]
        public bool GeopAllowedByBackend { get; set; } = false;

        [JsonPropertyName("geoip_cached_version")]
        public string? GeoipCachedVersion { get; set; }

        [JsonPropertyName("info_alert_state")]
        public string? InfoAlertState { get; set; }

        [JsonPropertyName("info_alert_cache")]
        public string? InfoAlertCache { get; set; }

        /// <summary>
        /// Companion timestamp for InfoAlertCache. It stays 0 until something sets it,
        /// independently of whether the cache string is present.
        /// </summary>
        [JsonPropertyName("info_alert_cache_at")]
        public long InfoAlertCacheAt { get; set; } = 0;

        [JsonPropertyName("payment_snapshot")]
        public string? PaymentSnapshot { get; set; }

        [JsonPropertyName("smart_mode_suppress_agitation")]
        public bool SmartModeSuppressAgitation { get; set; } = false;

        [JsonPropertyName("recurring_consent_shown_count")]
        public int RecurringConsentShownCount { get; set; } = 0;

        // ─────────── v3.15.0 ───────────

        [JsonPropertyName("vpn_conflict_warning_suppressed")]
        public bool VpnConflictWarningSuppressed { get; set; } = false;

        // ─────────── v3.16.0 ───────────

        [JsonPropertyName("drweb_exclusion_warning_suppressed")]
        public bool DrWebExclusionWarningSuppressed { get; set; } = false;

        /// <summary>
        /// UTC DateTime when the DrWeb warning was dismissed ("Не показывать снова").
        /// </summary>
        [JsonPropertyName("drweb_exclusion_warning_suppressed_at_utc")]
        public DateTime? DrWebExclusionWarningSuppressedAtUtc { get; set; }

        /// <summary>
        /// Stored as a nested JSON array of FaqItem objects. Changing FaqItem's properties changes
        /// what loads from existing settings files.
        /// </summary>
        [JsonPropertyName("faq_cache")]
        public List<VpnApi.FaqItem>? FaqCache { get; set; }

        /// <summary>
        /// Nested object whose stored shape follows SupportConfig's own serialization attributes.
        /// </summary>
        [JsonPropertyName("support_config_cache")]
        public VpnApi.SupportConfig? SupportConfigCache { get; set; }

        [JsonPropertyName("dismissed_update_id")]
        public string? DismissedUpdateId { get; set; }

        [JsonPropertyName("post_update_notified_version")]
        public string? PostUpdateNotifiedVersion { get; set; }

        // ─────── v3.2.0 routing UI ───────

        [JsonPropertyName("routing_mode")]
        public string? RoutingMode { get; set; }

        /// <summary>
        /// Null (key absent) and an empty list are distinct states after loading, so readers must
        /// handle both.
        /// </summary>
        [JsonPropertyName("sites_selected_services")]
        public List<string>? SitesSelectedServices { get; set; }

        [JsonPropertyName("seen_service_keys")]
        public List<string>? SeenServiceKeys { get; set; }

        // v3.17.1-r-1fix11
        [JsonPropertyName("card_main_title")]
        public string? CardTitle { get; set; }
        /// <summary>
        /// The key "card_sub_text" differs from the property name, like "card_main_title" for
        /// CardTitle above.
        /// </summary>
        [JsonPropertyName("card_sub_text")]
        public string? CardMessage { get; set; }
        [JsonPropertyName("card_btn_text")]
        public string? CardBtnText { get; set; }
        [JsonPropertyName("card_btn_type")]
        public string? CardBtnType { get; set; }
        [JsonPropertyName("card_btn_link")]
        public string? CardBtnLink { get; set; }
        /// <summary>
        /// There is no initializer, so this reads false and CardTextsTs reads 0 when the keys are
        /// missing.
        /// </summary>
        [JsonPropertyName("card_btn_visible")]
        public bool CardBtnVisible { get; set; }
        [JsonPropertyName("card_texts_ts")]
        public long CardTextsTs { get; set; }

        // v3.17.1-r-1fix12
        [JsonPropertyName("sites_user_selected")]
        public bool SitesUserSelected { get; set; }

        [JsonPropertyName("sub_card_collapsed")]
        public bool SubCardCollapsed { get; set; }

        [JsonPropertyName("sub_card_user_touched")]
        public bool SubCardUserTouched { get; set; }

        [JsonPropertyName("sub_card_auto_collapsed")]
        public bool SubCardAutoCollapsed { get; set; }

        [JsonPropertyName("sub_card_first_seen_ts")]
        public long SubCardFirstSeenTs { get; set; }

        [JsonPropertyName("ever_used_smart_routing")]
        public bool EverUsedSmartRouting { get; set; }

        [JsonPropertyName("last_smart_verdict")]
        public string? LastSmartVerdict { get; set; }

        // ─── v3.17.1-iter1: Integrated Smart access landing ───
        [JsonPropertyName("mode_experiment_applied")]
        public bool ModeExperimentApplied { get; set; }

        [JsonPropertyName("pre_experiment_mode")]
        public string? PreExperimentMode { get; set; }

        /// <summary>
        /// Nullable list, where null and empty can both occur after loading.
        /// </summary>
        [JsonPropertyName("sites_custom_domains")]
        public List<string>? SitesCustomDomains { get; set; }

        // ─── v3.17.1-iter1-r3: routing_config из API + cache ───
        [JsonPropertyName("routing_config_json")]
        public string? RoutingConfigJson { get; set; }

        // ─── v3.17.1-iter1-r4: smart_status_config из API + cache ───
        [JsonPropertyName("smart_status_config_json")]
        public string? SmartStatusConfigJson { get; set; }
    }
}
