/*
 * Holds on/off switches for each renewal nudge surface, read from snake_case JSON keys, with
 * derived flags that treat a missing switch as on.
 */
using System.Text.Json.Serialization;

namespace TalriRia.Services;

public sealed class RenewalNudgeVariant
{
    /// <summary>
    /// Null means the key was absent or null in the JSON; only an explicit false turns a surface
    /// off.
    /// </summary>
    [JsonPropertyName("toast_pre")] public bool? ToastPre { get; set; }
    [JsonPropertyName("modal_pre")] public bool? ModalPre { get; set; }
    [JsonPropertyName("toast_today")] public bool? ToastToday { get; set; }
    [JsonPropertyName("modal_today")] public bool? ModalToday { get; set; }
    [JsonPropertyName("toast_expired")] public bool? ToastExpired { get; set; }
    [JsonPropertyName("fullscreen_pre")] public bool? FullscreenPre { get; set; }
    [JsonPropertyName("fullscreen")] public bool? Fullscreen { get; set; }
    [JsonPropertyName("modal_expired")] public bool? ModalExpired { get; set; }
    [JsonPropertyName("tray")] public bool? Tray { get; set; }
    [JsonPropertyName("banner")] public bool? Banner { get; set; }
    /// <summary>
    /// Example: ToastPre null or true gives true, and ToastPre false gives false.
    /// </summary>
    public bool ToastPreEff => ToastPre != false;
    public bool ModalPreEff => ModalPre != false;
    public bool ToastTodayEff => ToastToday != false;
    public bool ModalTodayEff => ModalToday != false;
    public bool ToastExpiredEff => ToastExpired != false;
    public bool FullscreenEff => Fullscreen != false;
    public bool FullscreenPreEff => FullscreenPre != false;
    public bool ModalExpiredEff => ModalExpired != false;
    public bool TrayEff => Tray != false;
    public bool BannerEff => Banner != false;

    /// <summary>
    /// Shared instance with every switch null, so all ten effective flags are true.
    /// </summary>
    public static RenewalNudgeVariant All { get; } = new();
}
