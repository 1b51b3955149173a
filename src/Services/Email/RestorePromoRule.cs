namespace TalriRia.Services.Email
{
    public enum RestorePromoDecision
    {
        NotNow,        // no settings, restoring is off, or the subscription is active
        NotThisLaunch, // already seen, or the offer after onboarding is on screen
        Show,
    }

    /// <summary>
    /// Правило одноразовой подсказки о восстановлении подписки по почте: показываем,
    /// если подсказку ещё не видели, восстановление включено сервером и подписки нет.
    /// Сразу после онбординга при включённом предложении на главной — не в этот запуск.
    /// </summary>
    public static class RestorePromoRule
    {
        /// <summary>
        /// Pause before showing the hint: 250 ms normally, 2500 ms right after onboarding.
        /// </summary>
        public const int DelayMs = 250;
        public const int DelayAfterOnboardingMs = 2500;

        public static RestorePromoDecision Decide(
            EmailConfig? config, bool seen, bool subscriptionActive,
            bool onboardingFinishedThisLaunch, bool homeOfferEnabled)
        {
            // Order matters: no config gives NotNow even if the hint was seen. "Seen" wins over
            // the server flags.
            if (config is null)
                return RestorePromoDecision.NotNow;
            if (seen)
                return RestorePromoDecision.NotThisLaunch;
            // SettingsRestore must be exactly true; null counts as off.
            if (!config.RestoreByEmail || config.SettingsRestore != true || subscriptionActive)
                return RestorePromoDecision.NotNow;
            // The offer on the home screen takes this launch, and the hint waits for a later one.
            if (onboardingFinishedThisLaunch && homeOfferEnabled)
                return RestorePromoDecision.NotThisLaunch;
            return RestorePromoDecision.Show;
        }

        // После онбординга — дольше, чтобы подсказка не наложилась на его анимацию.
        public static int Delay(bool onboardingFinishedThisLaunch)
            => onboardingFinishedThisLaunch ? DelayAfterOnboardingMs : DelayMs;
    }
}
