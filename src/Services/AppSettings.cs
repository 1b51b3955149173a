/*
 * Holds every saved client setting as one flat object that System.Text.Json reads and writes as a
 * single JSON document. Most properties are pinned to a fixed snake_case key by JsonPropertyName,
 * and that key string is what links saved files to this class. Renaming a pinned property is
 * harmless. Changing its key means the old stored value is no longer read back. A key missing from
 * a saved file leaves the property at its initializer: null for nullable types, otherwise zero or
 * false unless an initializer says differently.
 */
using System.Text.Json.Serialization;

namespace TalriRia.Services;

/// <summary>
/// Сохраняемые настройки приложения (JSON через System.Text.Json).
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Stored under its own key next to support_link_api_encrypted, and this class does nothing to
    /// keep the two in step.
    /// </summary>
    [JsonPropertyName("support_link_api")]
    public string? SupportLinkApi { get; set; }

    [JsonPropertyName("support_link_api_encrypted")]
    public string? SupportLinkApiEncrypted { get; set; }

    [JsonPropertyName("resolver_state_encrypted")]
    public string? ResolverStateEncrypted { get; set; }

    [JsonPropertyName("health_last_verified_ts")]
    public long HealthLastVerifiedTs { get; set; }

    /// <summary>
    /// Has no JsonPropertyName, so its key comes from the property name itself. Renaming this
    /// property changes the stored key, and earlier values stop loading. The same holds for
    /// HasConnectedOnce, NetLocalDevice and NetLocalPeer.
    /// </summary>
    public long OnboardingShownAt { get; set; }

    public bool HasConnectedOnce { get; set; }

    /// <summary>
    /// An absent key reads as 0, so 0 must stay a valid starting value for whatever reads this.
    /// </summary>
    [JsonPropertyName("mode_moved_state")]
    public int ModeMovedState { get; set; }

    /// <summary>
    /// Written as a JSON object whose member names are the dictionary keys. A null dictionary and
    /// an empty one are different things in the file.
    /// </summary>
    [JsonPropertyName("email_state")]
    public Dictionary<string, string>? EmailState { get; set; }

    /// <summary>
    /// WhenWritingNull leaves the key out entirely while the dictionary is null, and reading a file
    /// without the key gives null again.
    /// </summary>
    [JsonPropertyName("launch_page_shown_at")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double>? LaunchPageShownAt { get; set; }

    [JsonPropertyName("launch_page_shown_count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, int>? LaunchPageShownCount { get; set; }

    /// <summary>
    /// Held as a string, so the nested JSON is written as one escaped string value, and its reader
    /// must parse that text separately.
    /// </summary>
    [JsonPropertyName("home_offer_debug")]
    public string? HomeOfferDebugJson { get; set; }

    [JsonPropertyName("renewal_expire_ts")]
    public long RenewalExpireTs { get; set; }

    /// <summary>
    /// The stored key "renewal_stages" differs from the property name. Keep the key unchanged when
    /// renaming.
    /// </summary>
    [JsonPropertyName("renewal_stages")]
    public int RenewalStagesShown { get; set; }

    /// <summary>
    /// Another case where the key is shorter than the property name. Only the key string matters
    /// for loading.
    /// </summary>
    [JsonPropertyName("renewal_last_expired")]
    public long RenewalLastExpiredNudgeTs { get; set; }

    [JsonPropertyName("renewal_step")]
    public int RenewalStep { get; set; }

    [JsonPropertyName("renewal_step_ts")]
    public long RenewalStepTs { get; set; }

    [JsonPropertyName("notify_cap_ts")]
    public long NotifyCapabilityReportedTs { get; set; }

    /// <summary>
    /// JSON text stored under "renewal_cfg", which does not match the property name.
    /// </summary>
    [JsonPropertyName("renewal_cfg")]
    public string? RenewalNudgesJson { get; set; }

    [JsonPropertyName("home_offer_cache")]
    public string? HomeOfferCacheJson { get; set; }

    [JsonPropertyName("service_check")]
    public string? ServiceCheckJson { get; set; }

    /// <summary>
    /// JSON text under "logship_cfg". It is parsed by whatever reads it, not by this class.
    /// </summary>
    [JsonPropertyName("logship_cfg")]
    public string? LogShipJson { get; set; }

    [JsonPropertyName("net_probe_sent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, long>? NetProbeSent { get; set; }

    /// <summary>
    /// Omitted from the file while null, like the other WhenWritingNull members.
    /// </summary>
    [JsonPropertyName("last_main_btn")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastMainBtn { get; set; }

    [JsonPropertyName("home_picture")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, bool>? HomePicture { get; set; }

    /// <summary>
    /// The key name differs from the property name. An absent key reads as false.
    /// </summary>
    [JsonPropertyName("update_check_row")]
    public bool UpdateCheckRowVisible { get; set; }

    [JsonPropertyName("desktop_widget")]
    public bool DesktopWidgetEnabled { get; set; }

    /// <summary>
    /// Nullable so that a missing position stays null instead of being confused with a stored
    /// coordinate of 0. DesktopWidgetY works the same way.
    /// </summary>
    [JsonPropertyName("desktop_widget_x")]
    public int? DesktopWidgetX { get; set; }

    [JsonPropertyName("desktop_widget_y")]
    public int? DesktopWidgetY { get; set; }

    [JsonPropertyName("desktop_widget_variant")]
    public int DesktopWidgetVariant { get; set; }

    [JsonPropertyName("desktop_widget_allowed")]
    public bool DesktopWidgetAllowed { get; set; }

    [JsonPropertyName("profile_cache_encrypted")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProfileCacheEncrypted { get; set; }

    [JsonPropertyName("sub_expire_ts_cached")]
    public long SubExpireTsCached { get; set; }

    /// <summary>
    /// A nullable bool gives three states: true, false, and null for a key never written.
    /// </summary>
    [JsonPropertyName("home_hint_chip")]
    public bool? HomeHintChip { get; set; }

    [JsonPropertyName("home_hint_email_row")]
    public bool? HomeHintEmailRow { get; set; }

    /// <summary>
    /// A long defaulting to 0 when absent, so 0 and "never cached" look the same to a reader.
    /// </summary>
    [JsonPropertyName("server_time_offset_sec_cached")]
    public long ServerTimeOffsetSecCached { get; set; }

    [JsonPropertyName("configuration_changed_while_background")]
    public bool ConfigurationChangedWhileBackground { get; set; }

    [JsonPropertyName("current_vpn_key_ip")]
    public string? CurrentVpnKeyIP { get; set; }

    [JsonPropertyName("current_vpn_key_id")]
    public string? CurrentVpnKeyId { get; set; }

    /// <summary>
    /// When the key is absent, this keeps default(AppTheme), the enum member whose value is 0.
    /// </summary>
    [JsonPropertyName("theme")]
    public AppTheme Theme { get; set; }

    /// <summary>
    /// System.Text.Json writes DateTime as ISO 8601 and keeps its Kind through a trailing Z or
    /// offset. An Unspecified value is written with neither.
    /// </summary>
    [JsonPropertyName("last_updated")]
    public DateTime? LastUpdated { get; set; }

    [JsonPropertyName("window_width")]
    public double? WindowWidth { get; set; }

    [JsonPropertyName("window_height")]
    public double? WindowHeight { get; set; }

    [JsonPropertyName("window_size_schema")]
    public int? WindowSizeSchema { get; set; }

    [JsonPropertyName("normal_update_last_shown_time")]
    public DateTime? NormalUpdateLastShownTime { get; set; }

    [JsonPropertyName("conditions_link_api")]
    public string? ConditionsLinkApi { get; set; }

    public string? NetLocalDevice { get; set; }

    public string? NetLocalPeer { get; set; }

    [JsonPropertyName("smart_mode_enabled")]
    public bool SmartModeEnabled { get; set; }

    [JsonPropertyName("geop_allowed_by_backend")]
    public bool GeopAllowedByBackend { get; set; }

    /// <summary>
    /// The key says geoip while the related flag above uses "geop_allowed_by_backend". Both keys
    /// must stay exactly as they are.
    /// </summary>
    [JsonPropertyName("geoip_cached_version")]
    public string? GeoipCachedVersion { get; set; }

    [JsonPropertyName("info_alert_state")]
    public string? InfoAlertState { get; set; }

    [JsonPropertyName("info_alert_cache")]
    public string? InfoAlertCache { get; set; }

    [JsonPropertyName("info_alert_cache_at")]
    public long InfoAlertCacheAt { get; set; }

    [JsonPropertyName("payment_snapshot")]
    public string? PaymentSnapshot { get; set; }

    [JsonPropertyName("smart_mode_suppress_agitation")]
    public bool SmartModeSuppressAgitation { get; set; }

    [JsonPropertyName("recurring_consent_shown_count")]
    public int RecurringConsentShownCount { get; set; }

    [JsonPropertyName("vpn_conflict_warning_suppressed")]
    public bool VpnConflictWarningSuppressed { get; set; }

    [JsonPropertyName("always_on_vpn_enabled")]
    public bool AlwaysOnVpnEnabled { get; set; }

    /// <summary>
    /// JSON text kept as a plain string, so it is escaped inside the settings document.
    /// </summary>
    [JsonPropertyName("always_on_sub_guard")]
    public string? AlwaysOnSubGuardJson { get; set; }

    [JsonPropertyName("sub_guard_remind_exp")]
    public long SubGuardRemindExpireTs { get; set; }

    /// <summary>
    /// Written as a JSON array. Null and an empty array are stored differently.
    /// </summary>
    [JsonPropertyName("sub_guard_remind_shown")]
    public int[]? SubGuardRemindShown { get; set; }

    [JsonPropertyName("drweb_exclusion_warning_suppressed")]
    public bool DrWebExclusionWarningSuppressed { get; set; }

    [JsonPropertyName("drweb_exclusion_warning_suppressed_at_utc")]
    public DateTime? DrWebExclusionWarningSuppressedAtUtc { get; set; }

    /// <summary>
    /// Nested objects are serialized with the same serializer, so any change to the shape of these
    /// types changes what this cache holds and reads back.
    /// </summary>
    [JsonPropertyName("faq_cache")]
    public List<VpnApi.FaqItem>? FaqCache { get; set; }

    [JsonPropertyName("support_config_cache")]
    public VpnApi.SupportConfig? SupportConfigCache { get; set; }

    [JsonPropertyName("dismissed_update_id")]
    public string? DismissedUpdateId { get; set; }

    [JsonPropertyName("post_update_notified_version")]
    public string? PostUpdateNotifiedVersion { get; set; }

    /// <summary>
    /// Stored as free text. Nothing here restricts it to particular values.
    /// </summary>
    [JsonPropertyName("routing_mode")]
    public string? RoutingMode { get; set; }

    [JsonPropertyName("sites_selected_services")]
    public List<string>? SitesSelectedServices { get; set; }

    [JsonPropertyName("seen_service_keys")]
    public List<string>? SeenServiceKeys { get; set; }

    /// <summary>
    /// The key "card_main_title" differs from the property name, and CardMessage is likewise stored
    /// as "card_sub_text".
    /// </summary>
    [JsonPropertyName("card_main_title")]
    public string? CardTitle { get; set; }

    [JsonPropertyName("card_sub_text")]
    public string? CardMessage { get; set; }

    [JsonPropertyName("card_btn_text")]
    public string? CardBtnText { get; set; }

    [JsonPropertyName("card_btn_type")]
    public string? CardBtnType { get; set; }

    [JsonPropertyName("card_btn_link")]
    public string? CardBtnLink { get; set; }

    [JsonPropertyName("card_btn_visible")]
    public bool CardBtnVisible { get; set; }

    /// <summary>
    /// A long defaulting to 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("card_texts_ts")]
    public long CardTextsTs { get; set; }

    [JsonPropertyName("sites_user_selected")]
    public bool SitesUserSelected { get; set; }

    [JsonPropertyName("ever_used_smart_routing")]
    public bool EverUsedSmartRouting { get; set; }

    [JsonPropertyName("last_smart_verdict")]
    public string? LastSmartVerdict { get; set; }

    [JsonPropertyName("mode_experiment_applied")]
    public bool ModeExperimentApplied { get; set; }

    [JsonPropertyName("pre_experiment_mode")]
    public string? PreExperimentMode { get; set; }

    [JsonPropertyName("sites_custom_domains")]
    public List<string>? SitesCustomDomains { get; set; }

    [JsonPropertyName("routing_config_json")]
    public string? RoutingConfigJson { get; set; }

    [JsonPropertyName("smart_status_config_json")]
    public string? SmartStatusConfigJson { get; set; }

    /// <summary>
    /// The initializer applies when the key is missing from an older file, so the version reads as
    /// "1.0".
    /// </summary>
    [JsonPropertyName("support_link_api_version")]
    public string SupportLinkApiVersion { get; set; } = "1.0";

    /// <summary>
    /// Defaults to true, so a file without this key reads as enabled rather than disabled.
    /// DesktopWidgetTopmost follows the same rule.
    /// </summary>
    [JsonPropertyName("tray_status_icon")]
    public bool TrayStatusIconEnabled { get; set; } = true;

    [JsonPropertyName("desktop_widget_topmost")]
    public bool DesktopWidgetTopmost { get; set; } = true;

    /// <summary>
    /// Starts at -1 rather than 0, so a missing key can be told apart from a stored 0.
    /// </summary>
    [JsonPropertyName("sub_active_cached")]
    public int SubActiveCached { get; set; } = -1;
}
