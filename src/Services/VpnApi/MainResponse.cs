using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalriRia.Models;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Основной ответ API
    /// </summary>
    public class MainResponse
    {
        [JsonPropertyName("main")] public MainData Main { get; set; }
        [JsonPropertyName("tariffs")] public TariffsConfig Tariffs { get; set; }
        [JsonPropertyName("routing")] public RoutingConfig Routing { get; set; }
        [JsonPropertyName("service_user")] public ServiceUserApiData ServiceUser { get; set; }
        [JsonPropertyName("payment_sub_status")] public string PaymentSubStatus { get; set; }
        [JsonPropertyName("faq")] public List<FaqItem> Faq { get; set; }

        [JsonPropertyName("info")]
        [JsonConverter(typeof(InfoAlertSafeConverter))]
        public InfoAlert Info { get; set; }

        [JsonPropertyName("sub_panel")]
        [JsonConverter(typeof(SubPanelSafeConverter))]
        public SubPanel SubPanel { get; set; }

        [JsonPropertyName("support_config")]
        [JsonConverter(typeof(SupportConfigSafeConverter))]
        public SupportConfig SupportConfig { get; set; }

        [JsonPropertyName("smart_status")]
        [JsonConverter(typeof(SmartStatusSafeConverter))]
        public SmartStatusConfig SmartStatus { get; set; }

        [JsonPropertyName("net_profile")]
        [JsonConverter(typeof(NetProfileSafeConverter))]
        public NetProfile NetProfile { get; set; }

        [JsonPropertyName("sub_active")] public bool? SubActive { get; set; }
        [JsonPropertyName("sub_expire_ts")] public long? SubExpireTs { get; set; }
        [JsonPropertyName("server_time")] public long? ServerTime { get; set; }
        [JsonPropertyName("sub_card_auto_collapse_days")] public int? SubCardAutoCollapseDays { get; set; }
        [JsonPropertyName("sub_card_collapsed_default")] public bool? SubCardCollapsedDefault { get; set; }
        [JsonPropertyName("server_change_auto_reconnect")] public bool? ServerChangeAutoReconnect { get; set; }

        // ---- Проброс полей блока main ----
        [JsonIgnore] public string MainBtn => Main?.MainBtn;
        [JsonIgnore] public string MainBtnText => Main?.MainBtnText;
        [JsonIgnore] public string MainBtnLink => Main?.MainBtnLink;
        [JsonIgnore] public string MainTitle => Main?.MainTitle;
        [JsonIgnore] public string MainText => Main?.MainText;
        [JsonIgnore] public string SecondBtnType => Main?.SecondBtnType;
        [JsonIgnore] public string SecondBtnText => Main?.SecondBtnText;
        [JsonIgnore] public string SecondBtnLink => Main?.SecondBtnLink;
        [JsonIgnore] public bool SecondBtnVisible => Main?.SecondBtnVisible ?? false;
        [JsonIgnore] public string AlertMessage => Main?.AlertMessage;
        [JsonIgnore] public string KeyData => Main?.KeyData;
        [JsonIgnore] public string KeyIP => Main?.KeyIp;
        [JsonIgnore] public string Sub => Main?.Sub;
        [JsonIgnore] public string SupportLinkAPI => Main?.SupportLinkApi;
    }

    /// <summary>
    /// Smart Status: сервер рулит поведением клиента через конфиг в ответе API
    /// (включить/выключить автокорректировку, менять задержки и пороги, переопределять тексты).
    /// Каждое поле Nullable: null = клиентский дефолт.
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
        public List<int> RequireRxModes { get; set; }

        [JsonPropertyName("rx_min_bytes")]
        public long? RxMinBytes { get; set; }

        [JsonPropertyName("repair_attempts")]
        public int? RepairAttempts { get; set; }

        [JsonPropertyName("repair_delay_ms")]
        public int? RepairDelayMs { get; set; }

        /// <summary>0 = мгновенно, null = дефолт. Нижний предел клиента 500.</summary>
        [JsonPropertyName("verify_fail_fast_ms")]
        public int? VerifyFailFastMs { get; set; }

        /// <summary>Интервал проверки живого туннеля. 0 = монитор выкл. Нижний предел клиента 10 с.</summary>
        [JsonPropertyName("monitor_interval_ms")]
        public int? MonitorIntervalMs { get; set; }

        /// <summary>Пауза после проблемы перед повторной проверкой. 0 = не перепроверять. Нижний предел 10 с.</summary>
        [JsonPropertyName("recheck_after_problem_ms")]
        public int? RecheckAfterProblemMs { get; set; }

        [JsonPropertyName("resume_repair")]
        public bool? ResumeRepair { get; set; }

        [JsonPropertyName("diag_dialog_cooldown_ms")]
        public int? DiagDialogCooldownMs { get; set; }

        /// <summary>свежесть proof(свежего handshake) при легитимном рестарте. 0 = требовать свежесть всегда.</summary>
        [JsonPropertyName("hs_proof_age_ms")]
        public int? HsProofAgeMs { get; set; }

        /// <summary>карточка статуса появляется через N мс после resume. 0 = немедленно.</summary>
        [JsonPropertyName("resume_visible_after_ms")]
        public int? ResumeVisibleAfterMs { get; set; }

        /// <summary>пульс «проверка… N с» при resume. 0 = выкл.</summary>
        [JsonPropertyName("resume_beat_ms")]
        public int? ResumeBeatMs { get; set; }

        /// <summary>макс. возраст proof при холодном старте / resume.</summary>
        [JsonPropertyName("cold_start_proof_max_age_ms")]
        public long? ColdStartProofMaxAgeMs { get; set; }

        /// <summary>таймаут HTTPS-проб. Верхний предел клиента — 15 с.</summary>
        [JsonPropertyName("probe_timeout_ms")]
        public int? ProbeTimeoutMs { get; set; }

        /// <summary>Probe: список RU-URL для пробы прохождения</summary>
        [JsonPropertyName("probe_ru_urls")]
        public List<string> ProbeRuUrls { get; set; }

        /// <summary>Probe: список foreign-URL для пробы прохождения</summary>
        [JsonPropertyName("probe_foreign_urls")]
        public List<string> ProbeForeignUrls { get; set; }

        [JsonPropertyName("show_dialog_our_side")]
        public bool? ShowDialogOurSide { get; set; }

        [JsonPropertyName("show_dialog_whitelist")]
        public bool? ShowDialogWhitelist { get; set; }

        [JsonPropertyName("show_dialog_no_internet")]
        public bool? ShowDialogNoInternet { get; set; }

        [JsonPropertyName("show_dialog_sub_expired")]
        public bool? ShowDialogSubExpired { get; set; }

        // ДЕТЕКТ ИСТЕЧЕНИЯ ПОДПИСКИ ДО СРАБАТЫВАНИЯ СЕРВЕРА
        [JsonPropertyName("sub_expiry_enabled")]
        public bool? SubExpiryEnabled { get; set; }

        [JsonPropertyName("sub_expiry_buffer_hours")]
        public int? SubExpiryBufferHours { get; set; }

        // ---- Переопределение текстов ----
        [JsonPropertyName("texts")]
        public SmartStatusTexts Texts { get; set; }

        // ---- Хелперы с клиентскими дефолтами (null = дефолт) ----
        [JsonIgnore] public bool IsEnabled => Enabled == true;
        [JsonIgnore] public int VerifyDelayMsEff => Clamp(VerifyDelayMs ?? 1200, 0, 30000);
        [JsonIgnore] public int VerifyWindowMsEff => Clamp(VerifyWindowMs ?? 5000, 1000, 60000);
        [JsonIgnore] public int PollIntervalMsEff => Clamp(PollIntervalMs ?? 800, 100, 5000);
        [JsonIgnore] public int HandshakeLookbackMsEff => Clamp(HandshakeLookbackMs ?? 10000, 0, 120000);
        [JsonIgnore] public int HandshakeStaleMsEff => Clamp(HandshakeStaleMs ?? 180000, 10000, 3600000);
        [JsonIgnore] public long RxMinBytesEff => System.Math.Max(1L, RxMinBytes ?? 400L);
        [JsonIgnore] public int RepairAttemptsEff => Clamp(RepairAttempts ?? 2, 0, 5);
        [JsonIgnore] public int RepairDelayMsEff => Clamp(RepairDelayMs ?? 700, 100, 10000);
        [JsonIgnore] public bool ResumeRepairEff => ResumeRepair == true;

        // 0 = мгновенно; иначе 500…30000.
        [JsonIgnore]
        public int VerifyFailFastMsEff
        {
            get { var v = VerifyFailFastMs ?? 2500; return (VerifyFailFastMs != null && v <= 0) ? 0 : Clamp(v, 500, 30000); }
        }

        // 0 = монитор выключен; иначе не ниже 10 секунд.
        [JsonIgnore]
        public int MonitorIntervalMsEff
        {
            get { int v = MonitorIntervalMs ?? 60000; return v <= 0 ? 0 : Floor0(v, 10000); }
        }

        [JsonIgnore]
        public int RecheckAfterProblemMsEff
        {
            get { int v = RecheckAfterProblemMs ?? 30000; return v <= 0 ? 0 : Floor0(v, 10000); }
        }

        [JsonIgnore]
        public int DiagDialogCooldownMsEff => Clamp(DiagDialogCooldownMs ?? 300000, 0, 3600000);

        /// <summary>проверять ли окончание подписки ДО истечения. false/нет поля = выкл.</summary>
        [JsonIgnore]
        public bool IsSubExpiryEnabled => SubExpiryEnabled == true;

        /// <summary>За сколько часов ДО sub_expire считать подписку истёкшей: нет поля = 24, 0 = по самой дате, клэмп [0, 8760].</summary>
        [JsonIgnore]
        public int SubExpiryBufferHoursEff => Clamp(SubExpiryBufferHours ?? 24, 0, 8760);

        /// <summary>свежесть proof(свежего handshake). Не задано = 30000; клэмп [0, 600000].</summary>
        [JsonIgnore]
        public int HsProofAgeMsEff => Clamp(HsProofAgeMs ?? 30000, 0, 600000);
        [JsonIgnore]
        public int ResumeVisibleAfterMsEff => (ResumeVisibleAfterMs ?? 60000);
        [JsonIgnore]
        public int ResumeBeatMsEff => (ResumeBeatMs ?? 1000);
        [JsonIgnore]
        public long ColdStartProofMaxAgeMsEff => (ColdStartProofMaxAgeMs ?? 86400000L);

        /// <summary>таймаут проб, клэмп [500, 15000] мс.</summary>
        [JsonIgnore]
        public int ProbeTimeoutMsEff => Clamp(ProbeTimeoutMs ?? 3000, 500, 15000);

        [JsonIgnore]
        public List<int> RequireRxModesEff =>
            (RequireRxModes != null && RequireRxModes.Count > 0) ? RequireRxModes : new List<int> { 0, 1 };

        [JsonIgnore]
        public List<string> ProbeRuUrlsEff => HttpsOnly(ProbeRuUrls, new[] { "https://api.vk.com/method/utils.getServerTime", "https://ya.ru/generate_204", "https://gosuslugi.ru" });

        [JsonIgnore]
        public List<string> ProbeForeignUrlsEff => HttpsOnly(ProbeForeignUrls, new[] {
            "https://www.gstatic.com/generate_204",
            "https://captive.apple.com",
            "https://detectportal.firefox.com",
            "https://cp.cloudflare.com/generate_204"
        });

        private static List<string> HttpsOnly(List<string> src, string[] def)
        {
            // Конфиг с сервера ставит НОВЫЙ список — клиент НЕ добавляет свои URL к серверному.
            if (src == null) return new List<string>(def);
            var ok = new List<string>();
            foreach (var u in src)
                if (!string.IsNullOrEmpty(u) && u.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                    ok.Add(u);
            return ok.Count > 0 ? ok : new List<string>(def);
        }

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        private static int Floor0(int v, int floor) => v <= 0 ? 0 : (v < floor ? floor : v);
    }

    /// <summary>
    /// Тексты. Null-поле = использовать дефолт клиента.
    /// </summary>
    public class SmartStatusTexts
    {
        // Статус на заголовке карточки.
        [JsonPropertyName("status_checking")] public string StatusChecking { get; set; }
        [JsonPropertyName("status_repairing")] public string StatusRepairing { get; set; }
        [JsonPropertyName("status_rechecking")] public string StatusRechecking { get; set; }
        [JsonPropertyName("status_protected")] public string StatusProtected { get; set; }
        [JsonPropertyName("status_connected")] public string StatusConnected { get; set; }
        [JsonPropertyName("status_refreshing")] public string StatusRefreshing { get; set; }
        [JsonPropertyName("status_refresh_ok")] public string StatusRefreshOk { get; set; }
        [JsonPropertyName("status_problem_our_side")] public string StatusProblemOurSide { get; set; }
        [JsonPropertyName("status_problem_whitelist")] public string StatusProblemWhitelist { get; set; }
        [JsonPropertyName("status_problem_no_internet")] public string StatusProblemNoInternet { get; set; }
        [JsonPropertyName("status_problem_sub_expired")] public string StatusProblemSubExpired { get; set; }

        // Диалоги: заголовок, сообщение, основная и вторая кнопки.
        [JsonPropertyName("dlg_our_side_title")] public string DlgOurSideTitle { get; set; }
        [JsonPropertyName("dlg_our_side_message")] public string DlgOurSideMessage { get; set; }
        [JsonPropertyName("dlg_our_side_primary")] public string DlgOurSidePrimary { get; set; }
        [JsonPropertyName("dlg_our_side_secondary")] public string DlgOurSideSecondary { get; set; }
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
            using var doc = JsonDocument.ParseValue(ref reader);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            try { return JsonSerializer.Deserialize<SmartStatusConfig>(doc.RootElement, options); }
            catch { return null; }
        }

        public override void Write(Utf8JsonWriter writer, SmartStatusConfig value, JsonSerializerOptions options)
        {
            if (value == null) { writer.WriteNullValue(); return; }
            JsonSerializer.Serialize(writer, value, options);
        }
    }


}
