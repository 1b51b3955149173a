using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalriRia.Services
{
    // Представление раздела «Подписка» — чистая логика без UI-зависимостей.
    public sealed record SubPanelUi(
        string State = "none",
        string Title = "",
        string Subtitle = "",
        string PlanName = "",
        string Price = "",
        string AccessLabel = "",     // заголовок строки доступа («Следующее списание» / «Доступ до»)
        string AccessValue = "",     // её значение — только отформатированная дата
        bool ShowPlanCard = false,
        string Note = "",
        bool CanCancel = false,
        string CancelText = "",
        string CtaText = "",
        string CtaAction = "none")
    {
        /// <summary>
        /// Both active states count as active, but only active_recurring means auto-renewal is on.
        /// </summary>
        public bool IsActive => SubPanelLogic.IsActive(State);
        public bool AutoRenewOn => State == "active_recurring";
    }

    // Вокабуляр текстов раздела «Подписка». Чистый статический класс без UI-зависимостей.
    // Тексты могут приходить с сервера (блок texts); встроенные строки — русские фолбэки.
    public static class SubTexts
    {
        // Экран «Подписка»: загрузка, ошибка загрузки, ошибка сети операции.
        public const string Loading = "Загружаем подписку…";
        public const string LoadErrorTitle = "Не удалось загрузить";
        public const string LoadErrorText = "Проверьте интернет и попробуйте ещё раз.";
        public const string Retry = "Повторить";
        public const string NetErrorTitle = "Нет соединения";
        public const string NetErrorText = "Автопродление не отключено. Проверьте интернет и попробуйте ещё раз.";
        public const string Close = "Закрыть"; // кнопка закрытия ошибки сети

        // Тексты блока texts с сервера; при отсутствии ключа берётся фолбэк.
        private static volatile IReadOnlyDictionary<string, string> _texts =
            new Dictionary<string, string>();

        /// <summary>
        /// Replaces the whole table at once, and null keeps the current one. A key missing from the
        /// new block falls back to its built-in text again. The dictionary is filled completely
        /// before it is published through the volatile field, so readers never see a partial table.
        /// </summary>
        public static void Update(IReadOnlyDictionary<string, string>? fromServer)
        {
            if (fromServer == null) return;

            // Пустое значение не перетирает фолбэк.
            var built = new Dictionary<string, string>();
            foreach (var pair in fromServer)
                if (!string.IsNullOrWhiteSpace(pair.Value))
                    built[pair.Key] = pair.Value;
            _texts = built;
        }

        /// <summary>
        /// Example: with no "row_plan" key, RowPlan returns "План".
        /// </summary>
        private static string T(string key, string fallback) =>
            _texts.TryGetValue(key, out var value) ? value : fallback;

        // Подписи строк и автопродления — блок texts; без ключа — русский фолбэк.
        public static string RowPlan => T("row_plan", "План");
        public static string RowPrice => T("row_price", "Стоимость");
        public static string RowNextBilling => T("row_next_billing", "Следующее списание");
        public static string RowAccessUntil => T("row_access_until", "Доступ до");
        public static string RowAutoRenew => T("row_auto_renew", "Автопродление");

        public static string AutoRenewOn => T("auto_renew_on", "Включено");
        public static string AutoRenewOff => T("auto_renew_off", "Выключено");

        // Подпись строки «Отключить автопродление» внутри раздела «Подписка».
        public static string CancelRow => "Отключить автопродление";
        // Диалог отмены автопродления — тексты с сервера (блок texts).
        public static string CancelTitle => T("cancel_title", "Отключить автопродление?");
        public static string CancelKeep => T("cancel_keep", "Не отключать");
        public static string CancelConfirm => T("cancel_confirm", "Отключить");
        // Успех/провал — тексты с сервера (блок texts); локальные строки — фолбэк.
        public static string CancelDone => T("cancel_done", "Автопродление отключено");
        public static string CancelFailTitle => T("cancel_fail_title", "Не удалось отключить автопродление");
        public static string CancelFailText => T("cancel_fail_text",
            "Автопродление не отключено. Попробуйте ещё раз или напишите в поддержку.");
        // Текст диалога; {date} заменяется датой конца доступа.
        public static string CancelText(string? accessUntil) => string.IsNullOrWhiteSpace(accessUntil)
            ? T("cancel_text_no_date", "Списаний больше не будет. Подписка действует до конца оплаченного срока, потом доступ отключится.")
            : T("cancel_text", "Списаний больше не будет. Подписка действует до {date}, потом доступ отключится.")
                .Replace("{date}", accessUntil);
    }

    // Чистая логика раздела «Подписка» — без Avalonia и без сети.
    public static class SubPanelLogic
    {
        public static bool IsActive(string state) =>
            state == "active_recurring" || state == "active_manual";

        // Открытие экрана выбора тарифа кнопкой клиента: покупка — только без активной
        // подписки, продление — в любом состоянии, кроме active_recurring.
        public static bool CanOpenPurchase(string state, string action) =>
            action switch
            {
                "buy" => !IsActive(state),
                "renew" => state != "active_recurring", // active_manual допускается
                _ => false,
            };

        // Сущность бэкенда -> view-модель. formatDate опционален: по умолчанию FormatDateRu.
        public static SubPanelUi ToUi(VpnApi.SubPanel sp, Func<long?, string>? formatDate = null)
        {
            // The price appears only for active_recurring with a non-blank price; a price "299"
            // with period "мес" shows as "299 / мес". A CTA shows only for support or for a
            // buy/renew that CanOpenPurchase allows. A "cancel" CTA never becomes the button and
            // only relabels the cancel row. CanCancel needs both the recurring state and the
            // server's flag.
            formatDate ??= FormatDateRu;
            var state = sp.State ?? "none";
            bool active = IsActive(state);
            bool autoRenew = state == "active_recurring";

            var action = sp.PrimaryCta?.Action ?? "none";
            var ctaText = sp.PrimaryCta?.Text ?? "";
            // When a known action has blank text, it still becomes "none", so no button appears
            // without a label.
            bool ctaKnown = action == "support" || ((action == "buy" || action == "renew") && CanOpenPurchase(state, action));
            string price = sp.Price ?? "";
            string period = sp.BillingPeriod ?? "";
            bool priceVisible = autoRenew && !string.IsNullOrWhiteSpace(price);
            return new SubPanelUi(
                State: state,
                Title: sp.Title ?? "",
                Subtitle: sp.Subtitle ?? "",
                PlanName: sp.PlanName ?? "",
                Price: priceVisible
                    ? (string.IsNullOrWhiteSpace(period) ? price : price + " / " + period)
                    : "",
                AccessLabel: state switch
                {
                    "active_recurring" => SubTexts.RowNextBilling,
                    "active_manual" => SubTexts.RowAccessUntil,
                    _ => ""
                },
                AccessValue: active ? formatDate(sp.ValidUntil) : "",
                ShowPlanCard: active,
                Note: sp.Note ?? "",
                CanCancel: autoRenew && sp.CanCancel,
                CancelText: action == "cancel" && !string.IsNullOrWhiteSpace(ctaText) ? ctaText : SubTexts.CancelRow,
                CtaText: ctaKnown ? ctaText : "",
                CtaAction: ctaKnown && !string.IsNullOrWhiteSpace(ctaText) ? action : "none");
        }

        // Модель из прежних полей подписки; formattedNextBilling — уже отформатированная дата.
        public static SubPanelUi ToUiLegacy(bool isActive, string planName, string price, string billingPeriod, string formattedNextBilling) =>
            new(
                State: isActive ? "active_recurring" : "active_manual",
                Title: "Подписка активна",
                Subtitle: "",
                PlanName: planName ?? "",
                Price: isActive && !string.IsNullOrWhiteSpace(price)
                    ? (string.IsNullOrWhiteSpace(billingPeriod) ? price : price + " / " + billingPeriod)
                    : "",
                AccessLabel: isActive ? SubTexts.RowNextBilling : SubTexts.RowAccessUntil,
                AccessValue: formattedNextBilling ?? "",
                ShowPlanCard: true,
                Note: "",
                CanCancel: isActive,
                CancelText: SubTexts.CancelRow,
                CtaText: "",
                CtaAction: "none");

        // Локальное состояние подписки после успешного отключения автопродления:
        // active_recurring -> active_manual, без кнопки действия и заметки.
        public static VpnApi.SubPanel AfterCancel(VpnApi.SubPanel sp)
        {
            // Any other state is returned unchanged as the same instance, so repeating the call
            // after a cancel has no effect.
            if (sp.State != "active_recurring") return sp;
            // ValidUntil = конец доступа (не следующее списание) → NextBillingDate обнуляется.
            return new VpnApi.SubPanel
            {
                State = "active_manual",
                Title = sp.Title,
                Subtitle = "",
                PlanName = sp.PlanName,
                Price = sp.Price,
                BillingPeriod = sp.BillingPeriod,
                ValidUntil = sp.ValidUntil,
                NextBillingDate = null,
                AutoRenew = false,
                CanCancel = false,
                PrimaryCta = new VpnApi.SubPanelCta(),
                Note = "",
                Texts = sp.Texts
            };
        }

        // ---- Сценарии экрана подписки: загрузка / ошибка / контент ----

        public static SubScreenMode ScreenMode(bool hasData, bool loading, bool hasError, bool loadedOnce)
        {
            // Data wins even while reloading or after an error, so a refresh doesn't blank the
            // screen. Without data, loading comes before error; when neither is set, a screen
            // already loaded once shows empty content rather than a spinner.
            if (hasData) return SubScreenMode.Content;
            if (loading) return SubScreenMode.Loading;
            if (hasError) return SubScreenMode.Error;
            return loadedOnce ? SubScreenMode.Content : SubScreenMode.Loading;
        }

        // ---- Presentation helpers (чистые, unit-тестируемые) ----

        public static string StateLabel(string state) => state switch
        {
            "active_recurring" or "active_manual" => "Подписка активна",
            "expired" => "Подписка истекла",
            "refunded" => "Возврат оформлен",
            "blocked" => "Доступ ограничен",
            _ => "Нет активной подписки",
        };

        // Ключ статусного цвета ("green" | "orange" | "red" | "text"); разрешение ключа в кисть — на экране.
        public static string StateColorKey(string state) => state switch
        {
            "active_recurring" or "active_manual" => "green",
            "expired" or "refunded" => "orange",
            "blocked" => "red",
            _ => "text",
        };

        // Дата unix-секунд -> «d MMMM yyyy» по-русски (0/отрицательное -> пусто).
        private static readonly CultureInfo Ru = new CultureInfo("ru-RU");
        /// <summary>
        /// Zero or negative gives an empty string. Values outside DateTimeOffset's range throw
        /// inside the conversion and are caught as empty too. The date is in local time, so near
        /// midnight it can differ from the UTC day.
        /// </summary>
        public static string FormatDateRu(long? unixSec)
        {
            if (unixSec == null || unixSec.Value <= 0) return "";
            try
            {
                var dto = DateTimeOffset.FromUnixTimeSeconds(unixSec.Value).ToLocalTime();
                return dto.ToString("d MMMM yyyy", Ru);
            }
            catch { return ""; }
        }
    }
}
