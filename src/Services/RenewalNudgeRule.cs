namespace TalriRia.Services;

/// <summary>One renewal reminder that is due, and the surfaces it shows on.</summary>
public sealed record RenewalNudge(string Stage, int DaysLeft, bool Toast, bool Overlay, bool Page);

/// <summary>
/// The stored cadence (AppSettingsService Get/SetRenewalNudgeState): the expiry it is about, how many
/// rungs before the expiry were shown, the last reminder after it, how many reminders so far and when
/// the last one was.
/// </summary>
public readonly record struct RenewalNudgeState(long ExpireTs, int Stages, long LastExpiredTs, int Step, long StepTs);

/// <summary>
/// When to remind of renewal (/main <c>renewal_nudges</c>). Before the expiry the rungs are the
/// pre_days (largest first) and then the last today_hours; only the latest rung reached is shown,
/// once, and never sooner than step_interval_minutes after the previous reminder. An auto-renewing
/// subscription is skipped when skip_recurring. After the expiry an inactive subscription is reminded
/// every expired_interval_hours for expired_days. The overlay window needs the stage's modal and
/// fullscreen flags; an expired subscription with modal on and fullscreen off gets the page in the
/// browser instead.
/// </summary>
public static class RenewalNudgeRule
{
    public const string Pre = "pre", Today = "today", Expired = "expired";

    public static (RenewalNudge? Due, RenewalNudgeState Next) Decide(RenewalNudgeConfig cfg, RenewalNudgeVariant v,
        long expireTs, bool active, bool recurring, long now, RenewalNudgeState st)
    {
        if (!cfg.IsEnabled || expireTs <= 0) return (null, st);
        // A new expiry (renewed, or another term) starts the rungs over.
        if (st.ExpireTs != expireTs) st = new RenewalNudgeState(expireTs, 0, 0, 0, st.StepTs);
        var left = expireTs - now;

        if (left > 0)
        {
            if (!active || (recurring && cfg.SkipRecurringEff)) return (null, st);
            if (now - st.StepTs < cfg.StepIntervalMinutesEff * 60L) return (null, st);
            var days = cfg.PreDaysEff;
            var reached = left <= cfg.TodayHoursEff * 3600L ? days.Length + 1 : days.Count(d => left <= d * 86_400L);
            if (reached <= st.Stages) return (null, st);
            var daysLeft = (int)Math.Ceiling(left / 86_400.0);
            var due = reached > days.Length
                ? Surfaces(Today, daysLeft, v.ToastTodayEff, v.ModalTodayEff, v.FullscreenEff)
                : Surfaces(Pre, daysLeft, v.ToastPreEff, v.ModalPreEff, v.FullscreenPreEff);
            return (due, st with { Stages = reached, Step = st.Step + 1, StepTs = now });
        }

        if (active || -left > cfg.ExpiredDaysEff * 86_400L) return (null, st);
        if (now - st.LastExpiredTs < cfg.ExpiredIntervalHoursEff * 3600L) return (null, st);
        return (Surfaces(Expired, 0, v.ToastExpiredEff, v.ModalExpiredEff, v.FullscreenEff),
            st with { LastExpiredTs = now, Step = st.Step + 1, StepTs = now });
    }

    private static RenewalNudge? Surfaces(string stage, int daysLeft, bool toast, bool modal, bool fullscreen)
    {
        var overlay = modal && fullscreen;
        var page = stage == Expired && modal && !fullscreen;
        return toast || overlay || page ? new RenewalNudge(stage, daysLeft, toast, overlay, page) : null;
    }

    public static string Title(RenewalNudge n) => n.Stage switch
    {
        Pre => AlwaysOnSubGuard.ReminderTitle(n.DaysLeft),
        Today => "Подписка заканчивается сегодня",
        _ => "Подписка закончилась",
    };

    public static string Message(RenewalNudge n) => n.Stage == Expired
        ? "VPN больше не защищает соединение. Продлите подписку — это займёт минуту."
        : "Продлите подписку заранее, чтобы VPN работал без перерыва.";
}
