using System;
using TalriRia.Services.VpnApi;

namespace TalriRia.Services.Update;

/// <summary>
/// Нормализованный поток обновления — то, что в продакшене приходит из
/// CheckAppVersion (<see cref="UpdateInfo"/>), где
/// <c>update_type:"alert"</c> уже означает BLOCKING
/// (<see cref="AppUpdate.FromBackend"/>). В Android-коде те же данные нормализуются
/// дважды (AppUpdateStore → AppUpdate), здесь один шаг без «грязного»
/// промежуточного слоя.
/// </summary>
public sealed class AppUpdate
{
    /// <summary>"soft" | "hard" — hard это <c>update_mode == "blocking"</c> или <c>update_type == "alert"</c>.</summary>
    public string Level { get; init; } = "soft";
    public bool Available { get; init; }
    public bool Dismissible { get; init; }
    public string UpdateId { get; init; } = "";
    public string Mode { get; init; } = "native";      // "native" | "store"
    public string Url { get; init; } = "";
    public string FallbackUrl { get; init; } = "";
    public string VersionName { get; init; } = "";
    public long Size { get; init; }
    public string Sha256 { get; init; }
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public string TextAfterButton { get; init; } = "";
    public string MainButton { get; init; } = "";
    public string LaterButton { get; init; } = "";

    public bool IsHard => Level == "hard";
    public bool IsNative => Mode == "native";

    /// <summary>
    /// Нормализация ответа бэка. Неизвестные или пустые <c>update_type</c> → вообще нет
    /// обновления: неизвестный тип не должен превращаться ни в soft-баннер
    /// (не попросишь о фиче, которую не знаешь), ни в hard-блокировку, пока
    /// клиент её не поддерживает.
    /// </summary>
    public static AppUpdate? FromBackend(UpdateInfo u)
    {
        if (u == null) return null;
        // Trim and lower-case so " Alert " matches the known types. A null type becomes empty and
        // is dropped without a warning.
        var type = u.UpdateType?.Trim().ToLowerInvariant() ?? "";
        bool blocking = string.Equals(u.UpdateMode, "blocking", StringComparison.OrdinalIgnoreCase)
                        || type == "alert";
        // Pinned does not make the update hard. It only removes the close option.
        bool pinned = string.Equals(u.UpdateMode, "pinned", StringComparison.OrdinalIgnoreCase);

        // Известные типы и алиасы (нижний регистр, после Trim). "alert",
        // "default", "normal" — legacy-значения. "debug" намеренно НЕ
        // обрабатывается как обновление — это admin/build-флаг (remote log),
        // а не пользовательское обновление.
        bool known = type is "alert" or "default" or "normal";
        if (!known)
        {
            // Only a non-empty unknown type is logged. An absent type is dropped silently.
            if (type.Length > 0)
                FileLogger.Instance.LogWarning("AppUpdate", $"unknown update_type '{u.UpdateType}' — ignored");
            return null;
        }

        // Hard — только когда есть blocking-сигнал (update_mode=blocking или
        // legacy alert). "default"/"normal" сами по себе это НЕ
        // делают: иначе любое файловое обновление блокировало бы UI.
        bool hard = blocking;
        string msi = u.MsiUrl?.Trim() ?? "";
        string link = u.UpdateLink?.Trim() ?? "";
        // InAppUpdate — флаг сервера, а не клиента: даже при InAppUpdate=true
        // нативный режим нужен только если есть реальный MSI URL, иначе
        // уходим в store-открытие update_link.
        bool native = u.InAppUpdate == true && msi.Length > 0;
        return new AppUpdate
        {
            Available     = true,
            Level         = hard ? "hard" : "soft",
            // hard и pinned запрещают закрытие полностью.
            Dismissible   = !hard && !pinned,
            UpdateId      = u.UpdateId?.Trim() ?? "",
            Mode          = native ? "native" : "store",
            Url           = native ? msi : (link.Length > 0 ? link : msi),
            FallbackUrl   = link,
            VersionName   = u.TargetVersion?.Trim() ?? "",
            Size          = u.Size ?? 0,
            Sha256        = string.IsNullOrWhiteSpace(u.MsiSha256) ? null : u.MsiSha256.Trim(),
            Title         = u.UpdateTitle ?? "",
            Message       = u.UpdateMessage ?? "",
            TextAfterButton = u.UpdateTextAfterButton ?? "",
            MainButton    = u.UpdateMainButton ?? "",
            LaterButton   = u.UpdateLaterButton ?? "",
        };
    }

    public override string ToString()
        => $"level={Level} mode={Mode} id='{UpdateId}' dismissible={Dismissible} ver='{VersionName}' url='{Url}'";
}
