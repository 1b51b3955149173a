/*
 * Declares the data shapes that System.Text.Json maps from JSON payloads, along with a few plain
 * result classes. MainResponse wraps MainResponseData, which nests MainInfoData, TariffsData with
 * its TariffDependData and PlanInfo array, ServiceUserData with its PaymentHistoryData array, and
 * configuration types from TalriRia.Services.VpnApi and TalriRia.Models. Most members use
 * JsonPropertyName to give a wire name that differs from the C# name, while unattributed classes
 * and properties bind by their C# names. NetStatusLite is the only type with behaviour: ObfsInfo
 * passes its fields and any unmatched JSON to ObfsTelemetry.InfoFromNetStatus. No type has static
 * state, so instances are independent and can be filled in any order.
 */
using TalriRia.Models;
using TalriRia.Services.VpnApi;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services
{
    /// <summary>
    /// Smallest outcome envelope, holding only a Success flag and a Message;
    /// ResponseWithData&lt;T&gt; and MainResponse repeat these two fields and add a Data payload.
    /// </summary>
    public class CommandResponse { public bool Success { get; set; } public string Message { get; set; } }
    /// <summary>
    /// Status snapshot read from camelCase JSON keys; every property is bound through its
    /// JsonPropertyName, so renaming a C# property keeps the wire format but editing an attribute
    /// string breaks it.
    /// </summary>
    public class NetStatusLite
    {
        [JsonPropertyName("deviceLive")] public bool DeviceLive { get; set; }
        /// <summary>
        /// Starts at -1 and keeps that value when the JSON has no handshakeAgeSec, so a missing age
        /// can be told apart from a real age of 0.
        /// </summary>
        [JsonPropertyName("handshakeAgeSec")] public long HandshakeAgeSec { get; set; } = -1;
        [JsonPropertyName("lastHandshakeSec")] public long LastHandshakeSec { get; set; }
        /// <summary>
        /// RxBytes and TxBytes are unsigned 64-bit, so a negative number in the JSON makes
        /// deserialization throw instead of wrapping around.
        /// </summary>
        [JsonPropertyName("rxBytes")] public ulong RxBytes { get; set; }
        [JsonPropertyName("txBytes")] public ulong TxBytes { get; set; }

        [JsonPropertyName("obfsMode")] public string ObfsMode { get; set; }
        [JsonPropertyName("obfsVersion")] public string ObfsVersion { get; set; }
        [JsonPropertyName("modePool")] public string ModePool { get; set; }
        [JsonPropertyName("keyedPrf")] public bool KeyedPrf { get; set; }
        [JsonPropertyName("antiprobe")] public bool Antiprobe { get; set; }
        [JsonPropertyName("endpoint")] public string Endpoint { get; set; }
        [JsonPropertyName("obfsRelease")] public string ObfsRelease { get; set; }
        [JsonPropertyName("deviceObfsKeys")] public string DeviceObfsKeys { get; set; }
        [JsonPropertyName("peerObfsKeys")] public string PeerObfsKeys { get; set; }

        /// <summary>
        /// Collects every JSON property whose name matches none of the attributed names above,
        /// keyed by its raw name; it stays null when no such property arrives, and ObfsInfo passes
        /// it on unchanged.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; }

        /// <summary>
        /// Computes nothing itself: it forwards DeviceLive, the obfs strings, Endpoint,
        /// LastHandshakeSec, both key strings and Extra to ObfsTelemetry.InfoFromNetStatus and
        /// returns that dictionary. HandshakeAgeSec, RxBytes, TxBytes, KeyedPrf and Antiprobe are
        /// not passed. Several string arguments sit next to each other, so swapping two of them
        /// still compiles; keep this order matched to the callee's parameter order.
        /// </summary>
        public Dictionary<string, string> ObfsInfo() =>
            ObfsTelemetry.InfoFromNetStatus(DeviceLive, ObfsMode, ObfsVersion, ObfsRelease, ModePool, Endpoint,
                                            LastHandshakeSec, DeviceObfsKeys, PeerObfsKeys, Extra);
    }

    /// <summary>
    /// Two reachability flags read from snake_case keys; a key missing from the JSON leaves its
    /// flag false, which looks the same as a failed check.
    /// </summary>
    public class HealthProbeResult
    {
        [JsonPropertyName("ru_ok")] public bool RuOk { get; set; }
        [JsonPropertyName("foreign_ok")] public bool ForeignOk { get; set; }
    }
    /// <summary>
    /// Plain connection summary with no JSON attributes, so any serializer binds it by its C#
    /// property names.
    /// </summary>
    public class VpnStatus { public bool IsConnected { get; set; } public bool HasConfig { get; set; } public string ServerIp { get; set; } public string ServerName { get; set; } public string Country { get; set; } }
    /// <summary>
    /// Byte totals are signed long and speeds are double; the class derives nothing, so whoever
    /// fills it must keep speeds and totals consistent.
    /// </summary>
    public class TrafficStats { public long BytesSent { get; set; } public long BytesReceived { get; set; } public double UploadSpeed { get; set; } public double DownloadSpeed { get; set; } }

    /// <summary>
    /// Flat set of routing-engine counters and last-value strings, with no JSON attributes and no
    /// logic. Most counters are ulong. UdpSessions and ForcedVpn are signed long, PhysIfIdx is
    /// uint, and Mode, GeoipRanges, ServiceCidrs and the two Sites counts are int.
    /// </summary>
    public class RoutingStats
    {
        public bool EngineActive { get; set; }
        public int Mode { get; set; }
        public ulong ViaVpn { get; set; }
        public ulong Direct { get; set; }
        public ulong Drops { get; set; }
        public int GeoipRanges { get; set; }
        public int ServiceCidrs { get; set; }
        public int SitesWatched { get; set; }
        public int SitesLearned { get; set; }
        public ulong SniSeen { get; set; }
        public ulong SniEmpty { get; set; }
        public ulong SniMatched { get; set; }
        public ulong SniUnmatchRu { get; set; }
        public ulong SniUnmatchFgn { get; set; }
        public string SniRecent { get; set; }
        public ulong DdOkV4 { get; set; }
        public ulong DdOkV6 { get; set; }
        public ulong DdFailV4 { get; set; }
        public ulong DdFailV6 { get; set; }
        public string DdLastErr { get; set; }
        public string ProbeV4 { get; set; }
        public string ProbeV6 { get; set; }
        public long UdpSessions { get; set; }
        public ulong DohPkts { get; set; }
        public uint PhysIfIdx { get; set; }
        public string PhysIfName { get; set; }

        public ulong DdErrTimeout { get; set; }
        public ulong DdErrUnreach { get; set; }
        public ulong DdErrRefused { get; set; }
        public ulong DdErrReset { get; set; }
        public ulong DdErrInval { get; set; }
        public ulong DdErrOther { get; set; }
        public ulong DdWebOk { get; set; }
        public ulong DdWebFail { get; set; }
        public ulong DdOthOk { get; set; }
        public ulong DdOthFail { get; set; }
        public ulong PhysReres { get; set; }
        public string PhysLastChange { get; set; }
        public ulong BindFail { get; set; }
        public ulong BindTcp4 { get; set; }
        public ulong BindTcp6 { get; set; }
        public ulong BindUdp4 { get; set; }
        public ulong BindUdp6 { get; set; }
        public string BindErrLast { get; set; }
        public ulong ProbeOk { get; set; }
        public ulong ProbeFail { get; set; }
        public string DdOtherErr { get; set; }
        public string DdWebFailRecent { get; set; }
        public ulong FbOk { get; set; }
        public ulong FbSkip { get; set; }
        public long ForcedVpn { get; set; }
        public ulong FbRetry { get; set; }
        public ulong FbVerified { get; set; }
        public string GoVer { get; set; }

        public ulong DiffRuns { get; set; }
        public ulong DiffFlaky { get; set; }
        public ulong DiffSysOk { get; set; }
        public ulong DiffTunOk { get; set; }
        public ulong DiffDead { get; set; }
        public string DiffLast { get; set; }
        public ulong BindFbOk { get; set; }
        public ulong BindFbFail { get; set; }
        public ulong BindFbNoIp { get; set; }
        public bool BindSticky { get; set; }
        public ulong WebNoResp { get; set; }
        public ulong WebResp { get; set; }
    }
    /// <summary>
    /// Two ints with no check linking them; any ratio built from them must guard against Total
    /// being 0.
    /// </summary>
    public class ClassifyResult { public int RuCount { get; set; } public int Total { get; set; } }

    /// <summary>
    /// One server entry bound by C# property names; Load and Ping default to 0 when absent, which
    /// cannot be told apart from a real 0.
    /// </summary>
    public class ServerInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Country { get; set; }
        public string Ip { get; set; }
        public int Load { get; set; }
        public int Ping { get; set; }
    }
    /// <summary>
    /// Servers stays null, not an empty array, when the payload has no servers field.
    /// </summary>
    public class ServersResponse { public ServerInfo[] Servers { get; set; } }

    /// <summary>
    /// Generic envelope whose Data type is chosen by the caller; Data is default(T) when the field
    /// is absent.
    /// </summary>
    public class ResponseWithData<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    /// <summary>
    /// Same envelope shape as ResponseWithData&lt;MainResponseData&gt;, declared as its own
    /// concrete class.
    /// </summary>
    public class MainResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public MainResponseData Data { get; set; }
    }

    /// <summary>
    /// Root of the main payload. The nullable flags, timestamps and day counts stay null when the
    /// server omits them, so an omitted field can be told apart from false or 0.
    /// </summary>
    public class MainResponseData
    {
        /// <summary>
        /// Main and Tariffs have no JsonPropertyName, so they bind by C# name under whatever naming
        /// policy and case rules the serializer options apply.
        /// </summary>
        public MainInfoData Main { get; set; }
        public TariffsData Tariffs { get; set; }
        [JsonPropertyName("service_user")] public ServiceUserData ServiceUser { get; set; }
        [JsonPropertyName("payment_sub_status")] public string PaymentSubStatus { get; set; }
        [JsonPropertyName("faq")] public System.Collections.Generic.List<TalriRia.Services.VpnApi.FaqItem> Faq { get; set; }
        [JsonPropertyName("info")] public TalriRia.Services.VpnApi.InfoAlert Info { get; set; }
        [JsonPropertyName("routing")] public TalriRia.Models.RoutingConfig Routing { get; set; }
        [JsonPropertyName("sub_panel")] public TalriRia.Services.VpnApi.SubPanel SubPanel { get; set; }
        [JsonPropertyName("sub_active")] public bool? SubActive { get; set; }
        /// <summary>
        /// SubExpireTs and ServerTime are raw numbers whose unit is not fixed here; comparing them
        /// requires both to be non-null.
        /// </summary>
        [JsonPropertyName("sub_expire_ts")] public long? SubExpireTs { get; set; }
        [JsonPropertyName("server_time")] public long? ServerTime { get; set; }
        [JsonPropertyName("sub_card_auto_collapse_days")] public int? SubCardAutoCollapseDays { get; set; }
        [JsonPropertyName("sub_card_collapsed_default")] public bool? SubCardCollapsedDefault { get; set; }
        [JsonPropertyName("server_change_auto_reconnect")] public bool? ServerChangeAutoReconnect { get; set; }
        [JsonPropertyName("support_config")] public TalriRia.Services.VpnApi.SupportConfig SupportConfig { get; set; }
        /// <summary>
        /// smart_status and net_profile are read through the named converter types instead of the
        /// default object mapping, so unexpected or malformed values are handled in those
        /// converters, not here.
        /// </summary>
        [JsonPropertyName("smart_status")][JsonConverter(typeof(TalriRia.Services.VpnApi.SmartStatusSafeConverter))] public TalriRia.Services.VpnApi.SmartStatusConfig SmartStatus { get; set; }
        [JsonPropertyName("net_profile")][JsonConverter(typeof(TalriRia.Services.VpnApi.NetProfileSafeConverter))] public TalriRia.Services.VpnApi.NetProfile NetProfile { get; set; }
    }

    public class MainInfoData
    {
        /// <summary>
        /// Kept as a raw JsonElement and left unparsed; it is null when the desync field is absent.
        /// </summary>
        [JsonPropertyName("desync")] public JsonElement? Desync { get; set; }
        /// <summary>
        /// HomeOffer and RenewalNudges have no attribute and bind by C# name, unlike the snake_case
        /// fields around them.
        /// </summary>
        public HomeOfferConfig HomeOffer { get; set; }
        public RenewalNudgeConfig RenewalNudges { get; set; }
        [JsonPropertyName("alert_message")] public string AlertMessage { get; set; }
        [JsonPropertyName("key_data")] public string KeyData { get; set; }
        [JsonPropertyName("key_ip")] public string KeyIp { get; set; }
        [JsonPropertyName("main_btn")] public string MainBtn { get; set; }
        [JsonPropertyName("main_btn_text")] public string MainBtnText { get; set; }
        [JsonPropertyName("main_btn_link")] public string MainBtnLink { get; set; }
        [JsonPropertyName("main_title")] public string MainTitle { get; set; }
        [JsonPropertyName("main_text")] public string MainText { get; set; }
        [JsonPropertyName("second_btn_link")] public string SecondBtnLink { get; set; }
        [JsonPropertyName("second_btn_text")] public string SecondBtnText { get; set; }
        [JsonPropertyName("second_btn_type")] public string SecondBtnType { get; set; }
        /// <summary>
        /// Non-nullable, so it reads as false when the key is absent.
        /// </summary>
        [JsonPropertyName("second_btn_visible")] public bool SecondBtnVisible { get; set; }
        [JsonPropertyName("sub")] public string Sub { get; set; }
        [JsonPropertyName("support_link_api")] public string SupportLinkApi { get; set; }
        /// <summary>
        /// The C# name ConditionsLinkApi maps to the key conditions_link, while SupportLinkApi
        /// keeps the _api suffix in its key.
        /// </summary>
        [JsonPropertyName("conditions_link")] public string ConditionsLinkApi { get; set; }
        [JsonPropertyName("switch")] public string Switch { get; set; }
        [JsonPropertyName("geop")] public bool? Geop { get; set; }
        [JsonPropertyName("geoip_version")] public string GeoipVersion { get; set; }
    }

    /// <summary>
    /// Accept and StorePageEnabled fall back to false when absent, AgreeReccur stays null, and
    /// Plans and Labels stay null rather than empty.
    /// </summary>
    public class TariffsData
    {
        [JsonPropertyName("accept")] public bool Accept { get; set; }
        [JsonPropertyName("agree_reccur")] public bool? AgreeReccur { get; set; }
        [JsonPropertyName("plans")] public PlanInfo[] Plans { get; set; }
        [JsonPropertyName("depend")] public TariffDependData Depend { get; set; }
        [JsonPropertyName("labels")] public string[] Labels { get; set; }
        [JsonPropertyName("store_page_enabled")] public bool StorePageEnabled { get; set; }
    }

    /// <summary>
    /// Every field is a display string, including Price, so no numeric parsing happens during
    /// deserialization.
    /// </summary>
    public class TariffDependData
    {
        [JsonPropertyName("papi")] public string Papi { get; set; }
        [JsonPropertyName("title_label")] public string TitleLabel { get; set; }
        [JsonPropertyName("description_label")] public string DescriptionLabel { get; set; }
        [JsonPropertyName("about_view")] public string AboutView { get; set; }
        [JsonPropertyName("about_view_2")] public string AboutView2 { get; set; }
        [JsonPropertyName("price")] public string Price { get; set; }
        [JsonPropertyName("main1_text")] public string Main1Text { get; set; }
        [JsonPropertyName("main2_text")] public string Main2Text { get; set; }
        [JsonPropertyName("choose1_text")] public string Choose1Text { get; set; }
        [JsonPropertyName("choose2_text")] public string Choose2Text { get; set; }
    }

    /// <summary>
    /// DaysUntilPayment is text and DaysUntilPaymentNumber is its numeric form. A ratio of the
    /// numeric form to TotalDaysInPeriod needs both non-null and a nonzero period; for example, 10
    /// and 30 give 10/30 ≈ 0.33.
    /// </summary>
    public class ServiceUserData
    {
        [JsonPropertyName("available")] public bool Available { get; set; }
        [JsonPropertyName("is_active")] public bool IsActive { get; set; }
        [JsonPropertyName("plan_name")] public string PlanName { get; set; }
        [JsonPropertyName("price_text")] public string PriceText { get; set; }
        [JsonPropertyName("next_payment_date")] public string NextPaymentDate { get; set; }
        [JsonPropertyName("days_until_payment")] public string DaysUntilPayment { get; set; }
        [JsonPropertyName("days_until_payment_number")] public int? DaysUntilPaymentNumber { get; set; }
        [JsonPropertyName("total_days_in_period")] public int? TotalDaysInPeriod { get; set; }
        [JsonPropertyName("payment_history")] public PaymentHistoryData[] PaymentHistory { get; set; }
    }

    /// <summary>
    /// Date and Amount are unparsed strings, so sorting or summing history entries requires parsing
    /// them first.
    /// </summary>
    public class PaymentHistoryData
    {
        [JsonPropertyName("date")] public string Date { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; }
        [JsonPropertyName("amount")] public string Amount { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; }
    }
}
