/*
 * Defines the client-side API configuration, the exception type for failed API calls and the JSON
 * models for the server's main response. ApiConfig builds request URLs: a non-empty static
 * override wins, otherwise the current domain from DomainManager gets a fixed suffix, and the
 * endpoint path is appended after either. ApiException classifies a failure by its InnerException
 * type and StatusCode and turns it into a user-facing Russian message in a fixed priority order.
 * MainResponse and MainData are System.Text.Json targets, where some sections go through dedicated
 * converters, others stay raw JsonElement for later parsing, and MainResponse offers read-only
 * shortcuts into Main. SmartStatusConfig keeps the server's nullable values and derives effective
 * values with defaults and bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TalriRia.Models;
using TalriRia.Services.Security;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Holds the values used to address and sign API requests. All initializers run on each
    /// construction, and LoadFromEnvironment then overwrites only the values whose environment
    /// variables are set.
    /// </summary>
    public class ApiConfig
    {
        /// <summary>
        /// Defaults to the shared DynamicDomainManager instance, so separate ApiConfig objects
        /// resolve domains from the same source unless this is replaced.
        /// </summary>
        public DynamicDomainManager DomainManager { get; set; } = DynamicDomainManager.Instance;

        /// <summary>
        /// When non-empty, GetBaseUrlAsync returns this string exactly as given, with no domain
        /// lookup and no suffix appended.
        /// </summary>
        public string? StaticOverrideUrl { get; set; }

        /// <summary>
        /// These initializers run for every new ApiConfig. AESKey, by contrast, is read from SytaRo
        /// on each access.
        /// </summary>
        public string SecretKey { get; set; } = ProtectedConfig.GetSecretKey();
        public byte[] AESKey => SytaRo.DeviceAesMarker;
        public string AESKeyBase64 { get; set; } = ProtectedConfig.GetAESKeyBase64();
        public string PAPISecretKey { get; set; } = ProtectedConfig.GetPAPISecretKey();
        public string PAPIExpectedMessage { get; set; } = ProtectedConfig.GetPAPIExpectedMessage();

        /// <summary>
        /// Resolves the base URL in order: the static override if non-empty, else the domain
        /// manager's current domain plus the fixed suffix. A null or empty override is treated as
        /// absent.
        /// </summary>
        public async Task<string> GetBaseUrlAsync()
        {
            if (!string.IsNullOrEmpty(StaticOverrideUrl))
            {
                return StaticOverrideUrl;
            }

            var currentDomain = await DomainManager.GetCurrentDomainAsync();
            // The base URL is the current domain with a fixed suffix from SytaRo.GetString(1)
            // appended. Task.FromResult adds nothing beyond that string.
            return await Task.FromResult(currentDomain + SytaRo.GetString(1));
        }

        /// <summary>
        /// Plain string concatenation with no separator added or removed, so the endpoint must be
        /// written to fit however the base string ends.
        /// </summary>
        public async Task<string> GetEndpointUrlAsync(string endpoint)
        {
            var baseUrl = await GetBaseUrlAsync();
            return baseUrl + endpoint;
        }

        /// <summary>
        /// Creates a config with its default values, then applies environment overrides. An unset
        /// or empty variable leaves the default in place.
        /// </summary>
        public static ApiConfig LoadFromEnvironment()
        {
            var config = new ApiConfig();

            // A non-empty URL here becomes StaticOverrideUrl, which makes every later
            // GetBaseUrlAsync call skip the domain manager.
            var url = Environment.GetEnvironmentVariable("TALRIRIA_API_URL");
            if (!string.IsNullOrEmpty(url))
            {
                config.StaticOverrideUrl = url;
            }

            // Only SecretKey can be replaced from the environment. AESKeyBase64 and the PAPI
            // values always keep their ProtectedConfig defaults.
            var secret = Environment.GetEnvironmentVariable("TALRIRIA_API_SECRET");
            if (!string.IsNullOrEmpty(secret))
            {
                config.SecretKey = secret;
            }

            return config;
        }
    }

    /// <summary>
    /// Carries the HTTP status and any server-supplied title and message alongside the normal
    /// exception data. StatusCode stays 0 unless set, and 0 matches none of the status checks
    /// below.
    /// </summary>
    public class ApiException : Exception
    {
        public int StatusCode { get; set; }
        public string? Title { get; set; }
        public string? ApiMessage { get; set; }

        public ApiException() : base() { }
        public ApiException(string message) : base(message) { }
        public ApiException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Decided only by the InnerException type, not by StatusCode. HttpClient reports timeouts
        /// as TaskCanceledException, so timeouts count as network errors too.
        /// </summary>
        public bool IsNetworkError()
        {
            var inner = InnerException;
            return inner is HttpRequestException || inner is TaskCanceledException;
        }

        /// <summary>
        /// Both 401 and 403 count as authentication failures and share one user message.
        /// </summary>
        public bool IsAuthenticationError()
        {
            return StatusCode == 401 || StatusCode == 403;
        }

        public bool IsRateLimitError()
        {
            return StatusCode == 429;
        }

        /// <summary>
        /// Covers the whole 5xx range, 500 through 599 inclusive.
        /// </summary>
        public bool IsServerError()
        {
            return StatusCode >= 500 && StatusCode < 600;
        }

        /// <summary>
        /// Checks run in a fixed order: network, authentication, rate limit, server error, then
        /// server-supplied ApiMessage, then Title, then a generic fallback. A network failure wins
        /// even if StatusCode is set. For example, StatusCode 404 with ApiMessage "x" returns "x",
        /// and 404 with neither ApiMessage nor Title returns the generic text.
        /// </summary>
        public string GetUserMessage()
        {
            if (IsNetworkError())
            {
                return "Проверьте подключение к интернету";
            }

            if (IsAuthenticationError())
            {
                return "Ошибка авторизации. Обратитесь в поддержку";
            }

            if (IsRateLimitError())
            {
                return "Слишком много запросов. Пожалуйста, подождите";
            }

            if (IsServerError())
            {
                return "Сервер временно недоступен. Попробуйте позже";
            }

            if (!string.IsNullOrEmpty(ApiMessage))
            {
                return ApiMessage;
            }

            if (!string.IsNullOrEmpty(Title))
            {
                return Title;
            }

            return "Произошла ошибка при выполнении запроса";
        }

        /// <summary>
        /// Builds a single-line diagnostic string that always starts with the status code. The
        /// other fields are appended only when non-empty, in the order Title, ApiMessage, Message,
        /// inner exception. The inner exception is shown as its type name plus its message.
        /// </summary>
        public string GetDetailedMessage()
        {
            var details = $"ApiException: StatusCode={StatusCode}";

            if (!string.IsNullOrEmpty(Title))
                details += $", Title=\"{Title}\"";

            if (!string.IsNullOrEmpty(ApiMessage))
                details += $", ApiMessage=\"{ApiMessage}\"";

            // Exception.Message falls back to a framework default text when no message was passed
            // to the constructor, so this part is usually present.
            if (!string.IsNullOrEmpty(Message))
                details += $", Message=\"{Message}\"";

            if (InnerException != null)
                details += $", InnerException={InnerException.GetType().Name}: {InnerException.Message}";

            return details;
        }
    }

    /// <summary>
    /// Deserialization target for the "main" object. Typed sections go through their named
    /// converters. The sections kept as JsonElement are left unparsed here and read later by other
    /// code.
    /// </summary>
    public class MainData
    {
        [JsonPropertyName("avatar")]
        [JsonConverter(typeof(TalriRia.Services.Avatar.AvatarInfoSafeConverter))]
        public TalriRia.Services.Avatar.AvatarInfo? Avatar { get; set; }

        [JsonPropertyName("main_btn")]
        public string? MainBtn { get; set; }

        [JsonPropertyName("main_btn_text")]
        public string? MainBtnText { get; set; }

        [JsonPropertyName("main_btn_link")]
        public string? MainBtnLink { get; set; }

        [JsonPropertyName("main_title")]
        public string? MainTitle { get; set; }

        [JsonPropertyName("main_text")]
        public string? MainText { get; set; }

        [JsonPropertyName("second_btn_type")]
        public string? SecondBtnType { get; set; }

        [JsonPropertyName("second_btn_text")]
        public string? SecondBtnText { get; set; }

        [JsonPropertyName("second_btn_link")]
        public string? SecondBtnLink { get; set; }

        /// <summary>
        /// Non-nullable, so a missing key yields false, unlike the nullable flags below where a
        /// missing key stays null.
        /// </summary>
        [JsonPropertyName("second_btn_visible")]
        public bool SecondBtnVisible { get; set; }

        [JsonPropertyName("alert_message")]
        public string? AlertMessage { get; set; }

        [JsonPropertyName("key_data")]
        public string? KeyData { get; set; }

        [JsonPropertyName("key_ip")]
        public string? KeyIp { get; set; }

        [JsonPropertyName("sub")]
        public string? Sub { get; set; }

        [JsonPropertyName("support_link_api")]
        public string? SupportLinkApi { get; set; }

        /// <summary>
        /// The JSON key "conditions_link" is bound to a property named with an Api suffix, so
        /// search by the JSON key when matching server fields.
        /// </summary>
        [JsonPropertyName("conditions_link")]
        public string? ConditionsLinkApi { get; set; }

        [JsonPropertyName("switch")]
        public string? Switch { get; set; }

        /// <summary>
        /// Nullable flags such as this one let callers tell an absent key (null) apart from an
        /// explicit false.
        /// </summary>
        [JsonPropertyName("geop")]
        public bool? Geop { get; set; }

        [JsonPropertyName("geoip_version")]
        public string? GeoipVersion { get; set; }

        [JsonPropertyName("sub_active")]
        public bool? SubActive { get; set; }

        [JsonPropertyName("sub_expire_ts")]
        public long? SubExpireTs { get; set; }

        [JsonPropertyName("server_time")]
        public long? ServerTime { get; set; }

        [JsonPropertyName("server_change_auto_reconnect")]
        public bool? ServerChangeAutoReconnect { get; set; }

        [JsonPropertyName("smart_status")]
        [JsonConverter(typeof(SmartStatusSafeConverter))]
        public SmartStatusConfig? SmartStatus { get; set; }

        [JsonPropertyName("net_profile")]
        [JsonConverter(typeof(NetProfileSafeConverter))]
        public NetProfile? NetProfile { get; set; }

        [JsonPropertyName("home_offer")]
        [JsonConverter(typeof(HomeOfferSafeConverter))]
        public HomeOfferConfig? HomeOffer { get; set; }

        [JsonPropertyName("renewal_nudges")]
        [JsonConverter(typeof(RenewalNudgeSafeConverter))]
        public RenewalNudgeConfig? RenewalNudges { get; set; }

        [JsonPropertyName("email")]
        [JsonConverter(typeof(TalriRia.Services.Email.EmailConfigSafeConverter))]
        public TalriRia.Services.Email.EmailConfig? Email { get; set; }

        [JsonPropertyName("profile_page")]
        [JsonConverter(typeof(TalriRia.Services.ServerPage.ProfilePageSafeConverter))]
        public TalriRia.Services.ServerPage.ProfilePageSpec? ProfilePage { get; set; }

        /// <summary>Read by LaunchPageConfig.Parse.</summary>
        [JsonPropertyName("launch_page")]
        public JsonElement? LaunchPage { get; set; }

        /// <summary>Read by AlwaysOnGate.Allowed and AlwaysOnSubGuardConfig.Parse.</summary>
        [JsonPropertyName("always_on")]
        public JsonElement? AlwaysOn { get; set; }

        /// <summary>Read by ManualUpdateCheck.RowVisible.</summary>
        [JsonPropertyName("update_check_row")]
        public JsonElement? UpdateCheckRow { get; set; }

        [JsonPropertyName("service_check")]
        [JsonConverter(typeof(ServiceCheckConfigSafeConverter))]
        public ServiceCheckConfig? ServiceCheck { get; set; }

        /// <summary>
        /// These raw sections stay null when their key is absent. Any interpretation of their
        /// content happens outside this class.
        /// </summary>
        [JsonPropertyName("desync")]
        public JsonElement? Desync { get; set; }

        [JsonPropertyName("net_guard")]
        public JsonElement? NetGuard { get; set; }

        [JsonPropertyName("picture_tap")]
        public JsonElement? PictureTap { get; set; }

        [JsonPropertyName("picture_tap_hint")]
        public JsonElement? PictureTapHint { get; set; }

        [JsonPropertyName("picture_tap_nosub")]
        public JsonElement? PictureTapNosub { get; set; }

        [JsonPropertyName("picture_tap_hint_nosub")]
        public JsonElement? PictureTapHintNosub { get; set; }

        [JsonPropertyName("net_probe")]
        public JsonElement? NetProbe { get; set; }

        [JsonPropertyName("env_off")]
        public JsonElement? EnvOff { get; set; }

        [JsonPropertyName("env_apps_off")]
        public JsonElement? EnvAppsOff { get; set; }

        [JsonPropertyName("key_delete_row")]
        public JsonElement? KeyDeleteRow { get; set; }

        [JsonPropertyName("logs")]
        public JsonElement? Logs { get; set; }
    }

    /// <summary>
    /// Request body shape. VendorId and VersionInfo are always serialized, as empty strings if
    /// never set. Env is left out of the output entirely when null.
    /// </summary>
    public class EncryptedRequest
    {
        [JsonPropertyName("vendor_id")]
        public string VendorId { get; set; } = string.Empty;

        [JsonPropertyName("version_info")]
        public string VersionInfo { get; set; } = string.Empty;

        [JsonPropertyName("env")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public JsonObject? Env { get; set; }
    }

    public class ActivateModeRequest
    {
        [JsonPropertyName("subscribe_type")]
        public string SubscribeType { get; set; } = string.Empty;

        [JsonPropertyName("pay_type")]
        public string PayType { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "c" when the caller does not set a subscription name.
        /// </summary>
        [JsonPropertyName("subscribe_name")]
        public string SubscribeName { get; set; } = "c";

        [JsonPropertyName("user")]
        public string User { get; set; } = string.Empty;
    }

    /// <summary>
    /// Top-level response. SmartStatus, NetProfile, SubActive, SubExpireTs, ServerTime,
    /// ServerChangeAutoReconnect and Email exist both here and in MainData and are filled
    /// independently, so nothing merges the two copies.
    /// </summary>
    public class MainResponse
    {
        [JsonPropertyName("main")]
        public MainData? Main { get; set; }

        [JsonPropertyName("tariffs")]
        public TariffsConfig? Tariffs { get; set; }

        [JsonPropertyName("routing")]
        public RoutingConfig? Routing { get; set; }

        [JsonPropertyName("service_user")]
        public ServiceUserData? ServiceUser { get; set; }

        [JsonPropertyName("payment_sub_status")]
        public string? PaymentSubStatus { get; set; }

        [JsonPropertyName("faq")]
        public List<FaqItem>? Faq { get; set; }

        [JsonPropertyName("info")]
        [JsonConverter(typeof(InfoAlertSafeConverter))]
        public InfoAlert? Info { get; set; }

        [JsonPropertyName("sub_panel")]
        [JsonConverter(typeof(SubPanelSafeConverter))]
        public SubPanel? SubPanel { get; set; }

        [JsonPropertyName("support_config")]
        [JsonConverter(typeof(SupportConfigSafeConverter))]
        public SupportConfig? SupportConfig { get; set; }

        [JsonPropertyName("smart_status")]
        [JsonConverter(typeof(SmartStatusSafeConverter))]
        public SmartStatusConfig? SmartStatus { get; set; }

        [JsonPropertyName("net_profile")]
        [JsonConverter(typeof(NetProfileSafeConverter))]
        public NetProfile? NetProfile { get; set; }

        [JsonPropertyName("sub_active")]
        public bool? SubActive { get; set; }

        [JsonPropertyName("sub_expire_ts")]
        public long? SubExpireTs { get; set; }

        [JsonPropertyName("server_time")]
        public long? ServerTime { get; set; }

        [JsonPropertyName("server_change_auto_reconnect")]
        public bool? ServerChangeAutoReconnect { get; set; }

        [JsonPropertyName("email")]
        [JsonConverter(typeof(TalriRia.Services.Email.EmailConfigSafeConverter))]
        public TalriRia.Services.Email.EmailConfig? Email { get; set; }

        /// <summary>
        /// The JsonIgnore shortcuts below just read from Main and are neither serialized nor
        /// deserialized. Each returns null when Main is null.
        /// </summary>
        [JsonIgnore]
        public string? MainBtn => Main?.MainBtn;

        [JsonIgnore]
        public string? MainBtnText => Main?.MainBtnText;

        [JsonIgnore]
        public string? MainBtnLink => Main?.MainBtnLink;

        [JsonIgnore]
        public string? MainTitle => Main?.MainTitle;

        [JsonIgnore]
        public string? MainText => Main?.MainText;

        [JsonIgnore]
        public string? SecondBtnType => Main?.SecondBtnType;

        [JsonIgnore]
        public string? SecondBtnText => Main?.SecondBtnText;

        [JsonIgnore]
        public string? SecondBtnLink => Main?.SecondBtnLink;

        /// <summary>
        /// Falls back to false when Main is null, matching MainData's own default for a missing
        /// key.
        /// </summary>
        [JsonIgnore]
        public bool SecondBtnVisible => Main?.SecondBtnVisible ?? false;

        [JsonIgnore]
        public string? AlertMessage => Main?.AlertMessage;

        [JsonIgnore]
        public string? KeyData => Main?.KeyData;

        /// <summary>
        /// Same value as MainData.KeyIp, exposed under a differently cased name.
        /// </summary>
        [JsonIgnore]
        public string? KeyIP => Main?.KeyIp;

        [JsonIgnore]
        public string? Sub => Main?.Sub;

        [JsonIgnore]
        public string? SupportLinkAPI => Main?.SupportLinkApi;
    }

    /// <summary>
    /// Stores the server's smart-status settings as nullable raw values. Each Eff property supplies
    /// a default when the value is missing and, for most of them, keeps the result inside a fixed
    /// range.
    /// </summary>
    public class SmartStatusConfig
    {
        [JsonPropertyName("enabled")]
        public bool? Enabled { get; set; }

        [JsonPropertyName("verify_delay_ms")]
        public int? VerifyDelayMs { get; set; }

        [JsonPropertyName("verify_window_ms")]
        public int? VerifyWindowMs { get; set; }

        [JsonPropertyName("poll_interval_ms")]
        public int? PollIntervalMs { get; set; }

        [JsonPropertyName("handshake_lookback_ms")]
        public int? HandshakeLookbackMs { get; set; }

        [JsonPropertyName("handshake_stale_ms")]
        public int? HandshakeStaleMs { get; set; }

        [JsonPropertyName("require_rx_modes")]
        public List<int>? RequireRxModes { get; set; }

        [JsonPropertyName("rx_min_bytes")]
        public long? RxMinBytes { get; set; }

        [JsonPropertyName("repair_attempts")]
        public int? RepairAttempts { get; set; }

        [JsonPropertyName("repair_delay_ms")]
        public int? RepairDelayMs { get; set; }

        [JsonPropertyName("verify_fail_fast_ms")]
        public int? VerifyFailFastMs { get; set; }

        [JsonPropertyName("monitor_interval_ms")]
        public int? MonitorIntervalMs { get; set; }

        [JsonPropertyName("recheck_after_problem_ms")]
        public int? RecheckAfterProblemMs { get; set; }

        [JsonPropertyName("diag_dialog_cooldown_ms")]
        public int? DiagDialogCooldownMs { get; set; }

        [JsonPropertyName("hs_proof_age_ms")]
        public int? HsProofAgeMs { get; set; }

        [JsonPropertyName("resume_visible_after_ms")]
        public int? ResumeVisibleAfterMs { get; set; }

        [JsonPropertyName("resume_beat_ms")]
        public int? ResumeBeatMs { get; set; }

        [JsonPropertyName("cold_start_proof_max_age_ms")]
        public long? ColdStartProofMaxAgeMs { get; set; }

        [JsonPropertyName("resume_repair")]
        public bool? ResumeRepair { get; set; }

        [JsonPropertyName("probe_timeout_ms")]
        public int? ProbeTimeoutMs { get; set; }

        [JsonPropertyName("probe_ru_urls")]
        public List<string>? ProbeRuUrls { get; set; }

        [JsonPropertyName("probe_foreign_urls")]
        public List<string>? ProbeForeignUrls { get; set; }

        [JsonPropertyName("show_dialog_our_side")]
        public bool? ShowDialogOurSide { get; set; }

        [JsonPropertyName("show_dialog_whitelist")]
        public bool? ShowDialogWhitelist { get; set; }

        [JsonPropertyName("show_dialog_no_internet")]
        public bool? ShowDialogNoInternet { get; set; }

        [JsonPropertyName("show_dialog_sub_expired")]
        public bool? ShowDialogSubExpired { get; set; }

        [JsonPropertyName("sub_expiry_enabled")]
        public bool? SubExpiryEnabled { get; set; }

        [JsonPropertyName("sub_expiry_buffer_hours")]
        public int? SubExpiryBufferHours { get; set; }

        [JsonPropertyName("texts")]
        public SmartStatusTexts? Texts { get; set; }

        /// <summary>
        /// Inclusive bounds: Clamp(50, 100, 5000) gives 100, and Clamp(9000, 100, 5000) gives 5000.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        /// <summary>
        /// Zero or negative gives 0, and a positive value below the floor is raised to it. For
        /// example, Floor0(-1, 10000) is 0, Floor0(5000, 10000) is 10000 and Floor0(60000, 10000)
        /// stays 60000.
        /// </summary>
        private static int Floor0(int v, int floor) => v <= 0 ? 0 : (v < floor ? floor : v);

        [JsonIgnore]
        public bool IsEnabled => Enabled ?? false;

        /// <summary>
        /// A missing value becomes 1200. An explicit 45000 is capped to 30000.
        /// </summary>
        [JsonIgnore]
        public int VerifyDelayMsEff => Clamp(VerifyDelayMs ?? 1200, 0, 30000);

        [JsonIgnore]
        public int VerifyWindowMsEff => Clamp(VerifyWindowMs ?? 5000, 1000, 60000);

        [JsonIgnore]
        public int PollIntervalMsEff => Clamp(PollIntervalMs ?? 800, 100, 5000);

        [JsonIgnore]
        public int HandshakeLookbackMsEff => Clamp(HandshakeLookbackMs ?? 10000, 0, 120000);

        [JsonIgnore]
        public int HandshakeStaleMsEff => Clamp(HandshakeStaleMs ?? 180000, 10000, 3600000);

        /// <summary>
        /// Has only a lower bound: 0 or a negative value becomes 1, and large values pass through
        /// unchanged.
        /// </summary>
        [JsonIgnore]
        public long RxMinBytesEff => Math.Max(1, RxMinBytes ?? 400);

        [JsonIgnore]
        public int RepairAttemptsEff => Clamp(RepairAttempts ?? 2, 0, 5);

        [JsonIgnore]
        public int RepairDelayMsEff => Clamp(RepairDelayMs ?? 700, 100, 10000);

        [JsonIgnore]
        public bool ResumeRepairEff => ResumeRepair ?? false;

        /// <summary>
        /// Three cases. A missing value becomes 2500. A positive value is clamped to 500..30000, so
        /// 100 becomes 500. Zero or negative gives 0 instead of being raised to the minimum.
        /// </summary>
        [JsonIgnore]
        public int VerifyFailFastMsEff => (!VerifyFailFastMs.HasValue || VerifyFailFastMs.Value > 0)
            ? Clamp(VerifyFailFastMs ?? 2500, 500, 30000)
            : 0;

        /// <summary>
        /// Missing becomes 60000, 0 stays 0 and 5000 is raised to 10000. No upper bound applies.
        /// </summary>
        [JsonIgnore]
        public int MonitorIntervalMsEff => Floor0(MonitorIntervalMs ?? 60000, 10000);

        [JsonIgnore]
        public int RecheckAfterProblemMsEff => Floor0(RecheckAfterProblemMs ?? 30000, 10000);

        [JsonIgnore]
        public int DiagDialogCooldownMsEff => Clamp(DiagDialogCooldownMs ?? 300000, 0, 3600000);

        [JsonIgnore]
        public bool IsSubExpiryEnabled => SubExpiryEnabled ?? false;

        /// <summary>
        /// Missing becomes 24 hours. The cap of 8760 hours equals 365 days.
        /// </summary>
        [JsonIgnore]
        public int SubExpiryBufferHoursEff => Clamp(SubExpiryBufferHours ?? 24, 0, 8760);

        [JsonIgnore]
        public int HsProofAgeMsEff => Clamp(HsProofAgeMs ?? 30000, 0, 600000);

        /// <summary>
        /// Unlike most Eff values, this one and the next two get a default but no bounds, so zero
        /// or negative server values pass through as is.
        /// </summary>
        [JsonIgnore]
        public int ResumeVisibleAfterMsEff => ResumeVisibleAfterMs ?? 60000;

        [JsonIgnore]
        public int ResumeBeatMsEff => ResumeBeatMs ?? 1000;

        /// <summary>
        /// The default of 86400000 ms equals 24 hours.
        /// </summary>
        [JsonIgnore]
        public long ColdStartProofMaxAgeMsEff => ColdStartProofMaxAgeMs ?? 86400000L;

        [JsonIgnore]
        public int ProbeTimeoutMsEff => Clamp(ProbeTimeoutMs ?? 3000, 500, 15000);

        /// <summary>
        /// A null or empty list both yield a new {0, 1} list. A non-empty server list is returned
        /// as the same instance, so changing the result changes this config.
        /// </summary>
        [JsonIgnore]
        public List<int> RequireRxModesEff => (RequireRxModes != null && RequireRxModes.Count > 0)
            ? RequireRxModes
            : new List<int> { 0, 1 };

        /// <summary>
        /// The server list is filtered by HttpsOnly, and the built-in defaults are used when the
        /// list is missing or no https entry survives.
        /// </summary>
        [JsonIgnore]
        public List<string> ProbeRuUrlsEff => HttpsOnly(ProbeRuUrls, new[]
        {
            "https://api.vk.com/method/utils.getServerTime",
            "https://ya.ru/generate_204",
            "https://gosuslugi.ru",
        });

        [JsonIgnore]
        public List<string> ProbeForeignUrlsEff => HttpsOnly(ProbeForeignUrls, new[]
        {
            "https://www.gstatic.com/generate_204",
            "https://captive.apple.com",
            "https://detectportal.firefox.com",
            "https://cp.cloudflare.com/generate_204",
        });

        private static List<string> HttpsOnly(List<string>? src, string[] def)
        {
            if (src == null) return new List<string>(def);
            var f = new List<string>();
            foreach (var u in src)
                if (!string.IsNullOrEmpty(u) && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) f.Add(u);
            return f.Count > 0 ? f : new List<string>(def);
        }
    }
}
