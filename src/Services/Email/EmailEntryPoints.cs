namespace TalriRia.Services.Email
{
    /// <summary>
    /// Места входа в почту: плашка «Почта привязана» в настройках, кнопка
    /// «Сохранить подписку», ссылка «Восстановить подписку». Что видно —
    /// решают флаги сервера в настройках почты и то, есть ли у компьютера подписка.
    /// Один расчёт на показ — тексты экрана и видимость мест не расходятся.
    /// </summary>
    public sealed record EmailEntryPoints(
        bool LinkedRow, string LinkedValue, bool SaveRow, bool RestoreRow,
        bool HomeRow, bool HomeRestoreLink, bool WaitingForCode)
    {
        /// <summary>
        /// Every place hidden and LinkedValue empty.
        /// </summary>
        public static readonly EmailEntryPoints None = new(false, "", false, false, false, false, false);

        /// <summary>
        /// cardLoading — карточка подписки запрашивается прямо сейчас: пока ответ не пришёл,
        /// ссылку восстановления без подписки не показываем, чтобы она не мигнула.
        /// </summary>
        public static EmailEntryPoints Compute(
            EmailConfig? config, bool subscriptionActive, bool linkedJustNow, bool homeOfferVisible,
            bool waitingForCode, bool cardLoading = false)
        {
            // A missing or disabled config hides everything, including the waiting-for-code state.
            if (config is not { Enabled: true })
                return None;

            var linked = config.Linked is true;
            // Shown value: full address, else masked address, else the fallback word. Blank values
            // are skipped and the chosen value is trimmed.
            var email = !linked ? ""
                : !string.IsNullOrWhiteSpace(config.Email) ? config.Email.Trim()
                : !string.IsNullOrWhiteSpace(config.EmailMasked) ? config.EmailMasked.Trim()
                : LinkedFallback;

            // A missing SettingsLinked still shows the row; only an explicit false hides it.
            // RestoreRow needs an explicit true. HomeRow steps aside while the home offer is
            // visible. HomeRestoreLink shows with that offer even when a subscription is active.
            return new EmailEntryPoints(
                LinkedRow: linked && config.SettingsLinked != false,
                LinkedValue: email,
                // Кнопка «Сохранить подписку» — по флагу сервера, а без него — пока есть подписка.
                SaveRow: !linked && !linkedJustNow && (config.SettingsSave ?? subscriptionActive),
                RestoreRow: config.RestoreByEmail && config.SettingsRestore == true,
                HomeRow: !linked && !linkedJustNow && subscriptionActive && config.Banner != false
                         && !homeOfferVisible,
                HomeRestoreLink: config.HomeRestore
                                 && (homeOfferVisible || (!subscriptionActive && !cardLoading)),
                WaitingForCode: !linked && waitingForCode);
        }

        public const string LinkedFallback = "указана";
    }
}
