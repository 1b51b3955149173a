/*
 * Describes the email feature's server configuration and reads it from JSON leniently. FromJson
 * walks a JSON object by hand and converts each known key through the EmailJson helpers, so a
 * value of the wrong type becomes null instead of failing the whole read. RestoreByEmail and
 * HomeRestore combine several of the read flags and are excluded from serialization.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriRia.Services.Email;

public sealed class EmailConfig
{
    [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
    [JsonPropertyName("linked")] public bool? Linked { get; set; }
    [JsonPropertyName("email_masked")] public string? EmailMasked { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("banner")] public bool? Banner { get; set; }
    [JsonPropertyName("texts")] public Dictionary<string, string>? Texts { get; set; }
    [JsonPropertyName("domains")] public List<string>? Domains { get; set; }
    [JsonPropertyName("settings_save")] public bool? SettingsSave { get; set; }
    [JsonPropertyName("settings_linked")] public bool? SettingsLinked { get; set; }
    [JsonPropertyName("home_restore")] public bool? HomeRestoreFlag { get; set; }
    [JsonPropertyName("notice")] public string? Notice { get; set; }
    [JsonPropertyName("max_length")] public int? MaxLength { get; set; }
    [JsonPropertyName("change_enabled")] public bool? ChangeEnabled { get; set; }
    [JsonPropertyName("after_pay_prompt")] public bool? AfterPayPrompt { get; set; }
    [JsonPropertyName("restore_mode")] public string? RestoreMode { get; set; }
    [JsonPropertyName("settings_restore")] public bool? SettingsRestore { get; set; }
    /// <summary>
    /// True only when Enabled is true and RestoreMode is exactly "email" or "email_id". The
    /// comparison is case-sensitive, so "Email" turns it off.
    /// </summary>
    [JsonIgnore] public bool RestoreByEmail => Enabled == true && (RestoreMode == "email" || RestoreMode == "email_id");
    /// <summary>
    /// Needs home_restore true, RestoreByEmail and settings_restore true at the same time; a
    /// missing flag counts as false.
    /// </summary>
    [JsonIgnore] public bool HomeRestore => HomeRestoreFlag == true && RestoreByEmail && SettingsRestore == true;

    public static EmailConfig? FromJson(JsonElement obj)
    {
        // An array, string or null yields no config at all rather than an empty one.
        if (obj.ValueKind != JsonValueKind.Object) return null;
        var c = new EmailConfig();
        foreach (var p in obj.EnumerateObject())
        {
            var v = p.Value;
            // Key names must match exactly, including case. Unknown keys are skipped, and a
            // repeated key overwrites the earlier value.
            switch (p.Name)
            {
                case "enabled": c.Enabled = EmailJson.Bool(v); break;
                case "linked": c.Linked = EmailJson.Bool(v); break;
                case "email_masked": c.EmailMasked = EmailJson.Str(v); break;
                case "email": c.Email = EmailJson.Str(v); break;
                case "banner": c.Banner = EmailJson.Bool(v); break;
                case "settings_save": c.SettingsSave = EmailJson.Bool(v); break;
                case "settings_linked": c.SettingsLinked = EmailJson.Bool(v); break;
                case "home_restore": c.HomeRestoreFlag = EmailJson.Bool(v); break;
                case "notice": c.Notice = EmailJson.Str(v); break;
                case "max_length": c.MaxLength = EmailJson.Int(v); break;
                case "change_enabled": c.ChangeEnabled = EmailJson.Bool(v); break;
                case "after_pay_prompt": c.AfterPayPrompt = EmailJson.Bool(v); break;
                case "restore_mode": c.RestoreMode = EmailJson.Str(v); break;
                case "settings_restore": c.SettingsRestore = EmailJson.Bool(v); break;
                case "texts":
                    // If texts is not an object, Texts keeps its previous value, which is null
                    // unless a repeated key set it. Non-string entries inside are dropped.
                    if (v.ValueKind == JsonValueKind.Object)
                    {
                        var d = new Dictionary<string, string>();
                        foreach (var t in v.EnumerateObject())
                            if (t.Value.ValueKind == JsonValueKind.String)
                                d[t.Name] = t.Value.GetString() ?? "";
                        c.Texts = d;
                    }
                    break;
                case "domains":
                    // Non-string array items are skipped, so ["gmail.com", 5] gives a single
                    // domain.
                    if (v.ValueKind == JsonValueKind.Array)
                    {
                        var l = new List<string>();
                        foreach (var e in v.EnumerateArray())
                            if (e.ValueKind == JsonValueKind.String)
                                l.Add(e.GetString() ?? "");
                        c.Domains = l;
                    }
                    break;
            }
        }
        return c;
    }
}
