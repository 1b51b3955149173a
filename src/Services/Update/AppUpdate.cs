/*
 * Turns the backend UpdateInfo into an immutable offer that the update manager can show, filter
 * and compare. FromBackend accepts only three update types and folds update mode and type into a
 * level and dismissibility. It also chooses between an in-app installer link and a page link.
 * ToString gives the one-line form written to the log.
 */
using TalriRia.Services.VpnApi;

namespace TalriRia.Services.Update;

/// <summary>
/// Проекция backend-блока <c>update</c> (check-app-version) для обновления приложения.
/// level: soft — мягкий баннер, hard — экран с текстом и кнопкой.
/// mode: native — MSI в обновлятель, store — открыть страницу в браузере.
/// </summary>
public sealed class AppUpdate
{
    public string Level { get; init; } = "soft"; // "soft" | "hard"
    public string UpdateId { get; init; } = ""; // dismissal-ключ: видимость переживает перезапуск (settings), пока id тот же
    public string Mode { get; init; } = "native"; // "native" | "store"
    public string Url { get; init; } = ""; // native: прямая ссылка на MSI; store: страница/фолбэк
    public string FallbackUrl { get; init; } = ""; // страница дистрибутива
    public string VersionName { get; init; } = ""; // версия обновления, показать пользователю
    public string Title { get; init; } = ""; // заголовок карточки
    public string Message { get; init; } = ""; // текст обновления; может быть многострочным
    public string TextAfterButton { get; init; } = "";
    public string MainButton { get; init; } = ""; // подпись кнопки; "" → дефолт клиента
    public string LaterButton { get; init; } = "";
    public bool Available { get; init; }
    /// <summary>
    /// Set in FromBackend. IsDismissed checks the saved dismissal only when this is true, while a
    /// session dismissal applies either way.
    /// </summary>
    public bool Dismissible { get; init; } // не hard и не pinned: показ уважает «Позже»
    public long Size { get; init; }
    public string? Sha256 { get; init; }

    public bool IsHard => Level == "hard";
    public bool IsNative => Mode == "native";

    public static AppUpdate? FromBackend(UpdateInfo? u)
    {
        if (u == null) return null;
        // Принимаются только типы alert / default / normal. Без типа — отвергаем молча;
        // неизвестный заявленный тип отвергаем и логируем.
        var t = u.UpdateType?.Trim().ToLowerInvariant() ?? "";
        if (t != "alert" && t != "default" && t != "normal")
        {
            if (t.Length > 0) FileLogger.Instance.LogWarning("AppUpdate", $"unknown update_type '{u.UpdateType}' — ignored");
            return null;
        }
        // Either a blocking mode or an alert type makes the offer hard. Pinned only removes the
        // Later option, so a pinned update stays soft in level but is not dismissible.
        var hard = string.Equals(u.UpdateMode, "blocking", StringComparison.OrdinalIgnoreCase)
                   || t == "alert"; // alert == жёсткое (тип уже обрезан и в нижнем регистре)
        var pinned = string.Equals(u.UpdateMode, "pinned", StringComparison.OrdinalIgnoreCase); // без «Позже»
        var msi = u.MsiUrl?.Trim() ?? "";
        var link = u.UpdateLink?.Trim() ?? "";
        // Native needs both the in-app flag set to true and a non-empty MSI link. For example,
        // InAppUpdate=true with an empty MsiUrl gives store mode. Url then falls back to the
        // update link, or to the empty MSI value if that is empty too, and CheckAsync rejects an
        // empty Url.
        var native = u.InAppUpdate == true && msi.Length > 0; // MSI в обновлятель, иначе страница
        return new AppUpdate
        {
            Available = true,
            Level = hard ? "hard" : "soft",
            Dismissible = !hard && !pinned,
            UpdateId = u.UpdateId?.Trim() ?? "",
            Mode = native ? "native" : "store",
            Url = native ? msi : (link.Length > 0 ? link : msi),
            FallbackUrl = link,
            VersionName = u.TargetVersion?.Trim() ?? "",
            Size = u.Size ?? 0,
            Sha256 = string.IsNullOrWhiteSpace(u.MsiSha256) ? null : u.MsiSha256.Trim(),
            Title = u.UpdateTitle ?? "",
            Message = u.UpdateMessage ?? "",
            TextAfterButton = u.UpdateTextAfterButton ?? "",
            MainButton = u.UpdateMainButton ?? "",
            LaterButton = u.UpdateLaterButton ?? "",
        };
    }

    public override string ToString() => $"level={Level} mode={Mode} id='{UpdateId}' dismissible={Dismissible} ver='{VersionName}' url='{Url}'";
}
