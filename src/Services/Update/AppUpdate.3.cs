using TalriRia.Services.VpnApi;

namespace TalriRia.Services.Update;

/// <summary>App update offer from backend check: update_type (alert|default|normal),
/// update_mode (blocking|pinned), msi_url — direct native MSI download.</summary>
public sealed class AppUpdate
{
    /// <summary>"soft" or "hard" — UI phase (hard = full-screen).</summary>
    public string Level { get; init; } = "soft";
    public bool Available { get; init; }
    public string UpdateId { get; init; } = "";
    public bool Dismissible { get; init; } = true;

    /// <summary>"native" — in-app MSI download; "store" — open the update link.</summary>
    public string Mode { get; init; } = "native";

    /// <summary>Primary link: native MSI URL or update link per <see cref="Mode"/>.</summary>
    public string Url { get; init; } = "";
    public string FallbackUrl { get; init; } = "";  // update link (if native failed)
    public string VersionName { get; init; } = ""; // target_version
    public bool IsHard => Level == "hard";
    public bool IsNative => Mode == "native";
    public long Size { get; init; }
    public string? Sha256 { get; init; }
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public string TextAfterButton { get; init; } = "";
    public string MainButton { get; init; } = "";
    public string LaterButton { get; init; } = "";

    /// <summary>null if there's no update info or update_type is unknown or absent.</summary>
    public static AppUpdate? FromBackend(UpdateInfo? u)
    {
        if (u == null) return null;
        var ut = u.UpdateType?.Trim().ToLowerInvariant() ?? "";
        if (ut is not ("alert" or "default" or "normal"))
        {
            if (ut.Length > 0) FileLogger.Instance.LogWarning("AppUpdate", "unknown update_type '" + u.UpdateType + "' — ignored");
            return null;
        }

        var hard = string.Equals(u.UpdateMode, "blocking", StringComparison.OrdinalIgnoreCase)
                || ut == "alert";
        var pinned = string.Equals(u.UpdateMode, "pinned", StringComparison.OrdinalIgnoreCase);
        var msiUrl = u.MsiUrl?.Trim() ?? "";
        var link = u.UpdateLink?.Trim() ?? "";
        var native = u.InAppUpdate == true && msiUrl.Length > 0;
        return new AppUpdate
        {
            Available = true,
            Level = hard ? "hard" : "soft",
            Dismissible = !hard && !pinned,
            UpdateId = u.UpdateId?.Trim() ?? "",
            Mode = native ? "native" : "store",
            Url = native ? msiUrl : (link.Length > 0 ? link : msiUrl),
            FallbackUrl = link,
            VersionName = u.TargetVersion?.Trim() ?? "",
            Size = u.Size ?? 0,
            Sha256 = string.IsNullOrWhiteSpace(u.MsiSha256) ? null : u.MsiSha256.Trim(),
            Title = u.UpdateTitle ?? "",
            Message = u.UpdateMessage ?? "",
            TextAfterButton = u.UpdateTextAfterButton ?? "",
            MainButton = u.UpdateMainButton ?? "",
            LaterButton = u.UpdateLaterButton ?? ""
        };
    }

    public override string ToString() =>
        $"level={Level} mode={Mode} id='{UpdateId}' dismissible={Dismissible} ver='{VersionName}' url='{Url}'";
}
