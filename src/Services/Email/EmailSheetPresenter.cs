/*
 * Turns sheet state (purpose, step, deadlines, error flags and subscription records) into titles,
 * text parts and layout numbers for the email sheet, with no state of its own. Each text is a list
 * of EmailTextPart whose bool marks the email or date segment to set apart. RemainingSeconds and
 * CountdownText feed the resend link and the failure view. WithEmail and PrefixWithEmail build the
 * part lists that the header, subscription, no-subs and claimed builders reuse. Header then picks
 * one of these per step. Strings come from EmailSaveTexts, plus one EmailTextOverrides lookup with
 * a built-in fallback.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TalriRia.Services.Email;

/// <summary>
/// Pure presentation logic for the email sheet and the top strip — no UI,
/// no services, no I/O — so every visual decision is unit-testable in
/// isolation.
/// </summary>
public static class EmailSheetPresenter
{
    /// <summary>
    /// Holds the same value as the default availableWidth of CodeCells, which repeats the literal
    /// 345.0 instead of referring to this constant.
    /// </summary>
    public const double ContentWidth = 345.0;

    // ---------- Countdown ----------

    /// <summary>Seconds remaining until a target epoch-ms deadline (null
    /// target → 0, already due → 0). Rounds UP so an active 1-second
    /// countdown reads "1".</summary>
    public static long RemainingSeconds(long? untilMs, long nowMs)
    {
        // A missing deadline counts as no wait, so callers treat it like an elapsed one.
        if (!untilMs.HasValue) return 0L;
        var diff = untilMs.Value - nowMs;
        // Adding 999 before dividing rounds up: 1 ms left gives 1, 1000 ms gives 1, 1001 ms gives
        // 2, so the countdown never shows 0 while time remains.
        return diff <= 0 ? 0L : (diff + 999L) / 1000L;
    }

    /// <summary>"1:23" under an hour, "1 ч 23 мин" / "1 ч" at or past it.</summary>
    public static string CountdownText(long seconds)
    {
        // Negative input is clamped, so it prints "0:00" rather than a minus sign.
        long s = seconds < 0 ? 0 : seconds;
        if (s >= 3600L)
        {
            // At an hour or more, leftover seconds are dropped: 3725 gives h=1, m=2, "1 ч 2 мин",
            // and exactly 3600 gives "1 ч".
            long h = s / 3600L;
            long m = (s % 3600L) / 60L;
            return m > 0
                ? h.ToString(CultureInfo.InvariantCulture) + " ч " +
                  m.ToString(CultureInfo.InvariantCulture) + " мин"
                : h.ToString(CultureInfo.InvariantCulture) + " ч";
        }
        // Minutes are not padded but seconds are: 83 gives "1:23" and 600 gives "10:00".
        return (s / 60L).ToString(CultureInfo.InvariantCulture) + ":" +
               (s % 60L).ToString("00", CultureInfo.InvariantCulture);
    }

    // ---------- Parts ----------

    /// <summary>Splits a template around its first "{email}" placeholder.
    /// If the template has no placeholder, falls back to "line + email"
    /// rather than silently dropping the address.</summary>
    public static IReadOnlyList<EmailTextPart> WithEmail(string? template, string? email)
    {
        var tpl = template ?? "";
        var mail = email ?? "";
        const string placeholder = "{email}";
        // Only the first occurrence is replaced, using an ordinal match; any later "{email}" stays
        // literally inside the trailing text part.
        var index = tpl.IndexOf(placeholder, System.StringComparison.Ordinal);
        var parts = new List<EmailTextPart>(3);
        if (index < 0)
        {
            // With no placeholder, a space is appended to the template before the address. A null
            // or empty template therefore yields a lone " " part followed by the email.
            parts.Add(new EmailTextPart(tpl + " ", false));
            parts.Add(new EmailTextPart(mail, true));
            return parts;
        }
        // Empty text parts are skipped on both sides. "Sent to {email}." becomes ["Sent to ",
        // email (marked), "."], and "{email}" alone becomes just the marked email part.
        if (index > 0) parts.Add(new EmailTextPart(tpl.Substring(0, index), false));
        parts.Add(new EmailTextPart(mail, true));
        var rest = tpl.Substring(index + placeholder.Length);
        if (rest.Length > 0) parts.Add(new EmailTextPart(rest, false));
        return parts;
    }

    /// <summary>An explicit prefix and the email right after it.</summary>
    public static IReadOnlyList<EmailTextPart> PrefixWithEmail(string? prefix, string? email) =>
        new[] { new EmailTextPart(prefix ?? "", false), new EmailTextPart(email ?? "", true) };

    /// <summary>The parts concatenated — for accessibility labels and tests.</summary>
    public static string PlainText(IEnumerable<EmailTextPart> parts) =>
        string.Concat(parts.Select(p => p.Text));

    // ---------- Headers ----------

    public static string EnterEmailTitle(EmailPurpose purpose) => purpose switch
    {
        EmailPurpose.Restore => EmailSaveTexts.RestoreTitle,
        EmailPurpose.Change => EmailSaveTexts.ChangeTitle,
        _ => EmailSaveTexts.EmailTitle,
    };

    /// <summary>
    /// Restore and Change ignore afterPay; only the default purpose switches between the
    /// after-payment subtitle and the normal one.
    /// </summary>
    public static string EnterEmailSubtitle(EmailPurpose purpose, bool afterPay) => purpose switch
    {
        EmailPurpose.Restore => EmailSaveTexts.RestoreSubtitle,
        EmailPurpose.Change => EmailSaveTexts.ChangeSubtitle,
        _ => afterPay ? EmailSaveTexts.AfterPaySubtitle : EmailSaveTexts.EmailSubtitle,
    };

    /// <summary>
    /// Only one slot is shown, chosen in priority order: error text, then a "did you mean" fix,
    /// then suggestion chips, then the plain hint.
    /// </summary>
    public static EmailSlot EmailSlotFor(string? emailError, string? emailFix, IReadOnlyList<string>? suggestions)
    {
        if (!string.IsNullOrEmpty(emailError))
            return new EmailSlot(EmailSlotKind.Error, emailError, "", System.Array.Empty<string>());

        if (!string.IsNullOrEmpty(emailFix))
        {
            int at = emailFix!.LastIndexOf('@');
            string domain = at >= 0 ? emailFix.Substring(at) : emailFix;
            return new EmailSlot(EmailSlotKind.Fix, EmailSaveTexts.Meant.Trim(), domain + "?", System.Array.Empty<string>());
        }

        // The caller's suggestion list is passed through as it is, with no copy or filtering.
        if (suggestions != null && suggestions.Count > 0)
            return new EmailSlot(EmailSlotKind.Chips, "", "", suggestions);

        return new EmailSlot(EmailSlotKind.Hint, EmailSaveTexts.EmailHint, "", System.Array.Empty<string>());
    }

    /// <summary>Returns null when the purpose is not a restore or the
    /// restore hint is blank.</summary>
    public static string? RestoreHint(EmailPurpose purpose)
    {
        // Non-restore purposes return null before the text is read. A whitespace-only restore hint
        // is also turned into null, so callers only need a null check.
        if (purpose != EmailPurpose.Restore) return null;
        string hint = EmailSaveTexts.RestoreHint;
        return !string.IsNullOrWhiteSpace(hint) ? hint : null;
    }

    // ---------- Code cell states ----------

    public static int CaretAfterProgrammaticChange(string? text) =>
        string.IsNullOrEmpty(text) ? 0 : (text![0] == '@' ? 0 : text.Length);

    /// <summary>
    /// Checked in priority order, so an in-flight confirm hides an expired state, and an expired
    /// state hides a wrong-code message.
    /// </summary>
    public static EmailCodeStatus CodeStatus(bool isConfirming, bool codeExpired, int? wrongAttempts)
    {
        if (isConfirming) return new EmailCodeStatus(EmailCodeStatusKind.Checking, EmailSaveTexts.Checking);
        if (codeExpired) return new EmailCodeStatus(EmailCodeStatusKind.Expired, EmailSaveTexts.Expired);
        if (wrongAttempts.HasValue)
        {
            // -1 selects the bare "wrong" text. Any other count, 0 included, is appended to
            // WrongLeft, so 2 gives WrongLeft + "2".
            int left = wrongAttempts.GetValueOrDefault();
            return new EmailCodeStatus(EmailCodeStatusKind.Wrong,
                left == -1 ? EmailSaveTexts.Wrong : EmailSaveTexts.WrongLeft + left.ToString(CultureInfo.InvariantCulture));
        }
        return new EmailCodeStatus(EmailCodeStatusKind.None, "");
    }

    public static EmailResendLink Resend(bool isSendingCode, bool isConfirming, long? resendAvailableAtMs, long nowMs)
    {
        // While a code is being sent, the link shows the sending text and is disabled, whatever
        // the deadline says.
        if (isSendingCode) return new EmailResendLink(EmailSaveTexts.Resending, false);
        long wait = RemainingSeconds(resendAvailableAtMs, nowMs);
        // During cooldown the link shows the remaining time, for example 65 s gives ResendIn +
        // "1:05", and stays disabled.
        if (wait > 0L) return new EmailResendLink(EmailSaveTexts.ResendIn + CountdownText(wait), false);
        // Once the cooldown ends the link is enabled, except while a confirmation is running.
        return new EmailResendLink(EmailSaveTexts.Resend, !isConfirming);
    }

    /// <summary>
    /// The slow-delivery hint outranks the server notice. Whitespace-only values count as absent,
    /// and null is returned when both are absent.
    /// </summary>
    public static string? CodeNotice(string? slowHint, string? notice) =>
        !string.IsNullOrWhiteSpace(slowHint) ? slowHint : (!string.IsNullOrWhiteSpace(notice) ? notice : null);

    /// <summary>The "check junk" tip is for silence, not the server's notice.</summary>
    public static bool ShowSpamTip(string? slowHint, long? codeSentAtMs, long nowMs)
    {
        // The spam tip never shows together with the slow-delivery hint.
        if (!string.IsNullOrWhiteSpace(slowHint)) return false;
        var sentAt = codeSentAtMs ?? 0L;
        // A null or non-positive send time means nothing was sent, so the tip stays hidden.
        // Otherwise it appears once 20000 ms have passed since the send.
        return sentAt > 0 && (nowMs - sentAt) >= 20000;
    }

    public static EmailCodeCells CodeCells(int codeLength, double availableWidth = 345.0)
    {
        // Lengths outside 4–8 are clamped, so 10 lays out 8 cells and 2 lays out 4.
        var length = System.Math.Clamp(codeLength, 4, 8);
        double gap = length > 6 ? 8.0 : 12.0;
        // At 345 wide, 6 cells use gap 12 and free = floor(285/6) = 47. 8 cells use gap 8 and free
        // = floor(289/8) = 36. 4 cells use gap 12 and free = 77, which is capped at 60 on the next
        // line.
        var free = System.Math.Floor((availableWidth - gap * (length - 1)) / length);
        double ideal = System.Math.Min(60.0, free);
        // Height keeps a 60:68 ratio with a floor of 48. Width 47 gives round(53.27) = 53, width
        // 36 gives 48, and width 60 gives 68. Below 46 wide the font drops from 30 to 24.
        double height = System.Math.Max(48.0, System.Math.Round(ideal * 68.0 / 60.0));
        return new EmailCodeCells(length, gap, ideal, height, ideal < 46.0 ? 24.0 : 30.0);
    }

    public static int ActiveCodeCell(bool focused, bool isConfirming, int entered, int codeLength)
    {
        // -1 means no cell is highlighted: the field is unfocused or the code is being confirmed.
        if (!focused || isConfirming) return -1;
        // The index is clamped into 0..codeLength-1, so a full 6-digit entry keeps cell 5 active,
        // and a zero length gives 0.
        return System.Math.Min(System.Math.Max(entered, 0), System.Math.Max(codeLength - 1, 0));
    }

    // ---------- Saved / Changed / Claimed / Failure parts ----------

    public static IReadOnlyList<EmailTextPart> SavedText(string email) =>
        PrefixWithEmail(EmailSaveTexts.SavedText, email);

    public static IReadOnlyList<EmailTextPart> ChangedText(string email) =>
        PrefixWithEmail(EmailSaveTexts.ChangedText, email);

    // ---------- Subscription list ----------

    /// <summary>Title from the platform tag.</summary>
    public static string PlatformTitle(string? platform) => (platform ?? "").Trim().ToLowerInvariant() switch
    {
        "android" => "Android",
        "ios" => "iPhone",
        "windows" => "Windows",
        "mac" or "dmg" or "macos" => "Mac",
        "tv" => "Android TV",
        _ => "Подписка",
    };

    /// <summary>An untitled subscription is shown by its platform; otherwise
    /// its own title is used.</summary>
    public static string SubTitle(EmailSub sub) =>
        string.IsNullOrWhiteSpace(sub.Title) ? PlatformTitle(sub.Platform) : sub.Title!.Trim();

    public static string SubLine(EmailSub sub)
    {
        // `active` is true only when sub.Active is exactly false; a null Active leaves it false.
        // When true, the line uses the day-month date with SubEnded; otherwise it uses the long
        // date with SubUntil.
        bool active = sub.Active == false;
        string? date = active ? EmailDates.FormatDayMonth(sub.DateSub) : EmailDates.FormatDateLong(sub.DateSub);
        // A blank formatted date leaves datePart null, and the filter below drops it.
        string datePart = string.IsNullOrWhiteSpace(date) ? null! : (active ? (EmailSaveTexts.SubEnded + date) : (EmailSaveTexts.SubUntil + date));
        // An explicit note wins. Next, SubHere is used for the current subscription, then SubLater
        // when `active` is false and the subscription cannot move; otherwise there is no note.
        string? notePart = !string.IsNullOrWhiteSpace(sub.Note)
            ? sub.Note!
            : (sub.Current == true ? EmailSaveTexts.SubHere : (!active && !sub.CanMove ? EmailSaveTexts.SubLater : null!));
        // Empty parts are dropped before joining, so a line is just the date, just the note, "date
        // · note", or empty.
        return string.Join(" · ", new[] { datePart, notePart }.Where(s => !string.IsNullOrEmpty(s)));
    }

    public static EmailSubCard SubCard(EmailSub sub) =>
        new EmailSubCard(sub, SubTitle(sub), SubLine(sub), sub.CanMove);

    public static IReadOnlyList<EmailTextPart> SubsSubtitle(string email) =>
        PrefixWithEmail(EmailSaveTexts.SubsSubtitle, email);

    /// <summary>When any subscription can be moved, the autopay note is shown
    /// together with the mail change, if there is one. Otherwise the footer
    /// names the other e-mail that was found, if any.</summary>
    public static EmailSubsFooter SubsFooter(IReadOnlyList<EmailSub> subs, string? otherEmailMasked,
        string? linkedEmail = null, string? targetEmail = null)
    {
        // One movable subscription is enough to switch the footer to the autopay note. The
        // other-e-mail text is then left out.
        if (subs.Any(s => s.CanMove))
        {
            // The change line is built only when MailWillChange says the addresses differ. Its
            // template comes from the server overrides, with the in-code sentence as the fallback.
            var changes = MailWillChange(linkedEmail, targetEmail)
                ? WithEmail(
                    EmailTextOverrides.Get("profile_mail_will_change", "Почта этого компьютера сменится на {email}."),
                    targetEmail!.Trim())
                : null;
            return new EmailSubsFooter(EmailSaveTexts.RestoreAutopayNote, null, false, changes);
        }
        // Without movable subscriptions, the footer names the masked other address when one was
        // given; otherwise that part is null.
        var other = string.IsNullOrWhiteSpace(otherEmailMasked) ? null : WithEmail(EmailSaveTexts.OtherFound, otherEmailMasked!);
        return new EmailSubsFooter(null, other, true, null);
    }

    public static bool MailWillChange(string? current, string? target)
    {
        return !string.IsNullOrWhiteSpace(current) &&
               !string.IsNullOrWhiteSpace(target) &&
               !string.Equals(current!.Trim(), target!.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The "no subscriptions" screen as separate lines. It repeats
    /// the searched e-mail and, when subscriptions were found under another
    /// e-mail, names that one too.</summary>
    public static IReadOnlyList<IReadOnlyList<EmailTextPart>> NoSubsLines(string? searchedEmail, string? otherEmailMasked)
    {
        string searched = searchedEmail ?? "";
        bool haveSearched = !string.IsNullOrWhiteSpace(searched);
        bool haveOther = !string.IsNullOrWhiteSpace(otherEmailMasked);
        var lines = new List<IReadOnlyList<EmailTextPart>>(2);
        // With both addresses there are two lines, the searched one and then the other-found one.
        // With only one address, a single line uses its own template. With neither, there is the
        // generic no-subscriptions text.
        if (haveOther && haveSearched)
        {
            string template = EmailSaveTexts.NoSubsAt;
            // Only the first sentence of NoSubsAt is kept, cut before the first ". ". Trailing
            // dots are trimmed and one is added back. A template "Nothing at {email}. Try
            // another." gives the head "Nothing at {email}."
            int dot = template.IndexOf(". ", System.StringComparison.Ordinal);
            string head = (dot >= 0 ? template.Substring(0, dot) : template).TrimEnd('.') + ".";
            lines.Add(WithEmail(head, searched));
            lines.Add(WithEmail(EmailSaveTexts.OtherFound, otherEmailMasked!));
        }
        else if (haveOther)
            lines.Add(WithEmail(EmailSaveTexts.OtherFound, otherEmailMasked!));
        else if (haveSearched)
            lines.Add(WithEmail(EmailSaveTexts.NoSubsAt, searched));
        else
            lines.Add(new[] { new EmailTextPart(EmailSaveTexts.NoSubsText, false) });
        return lines;
    }

    /// <summary>The received subscription as its own lines instead of one
    /// glued sentence: the date and the rule it created read apart.</summary>
    public static IReadOnlyList<IReadOnlyList<EmailTextPart>> ClaimedLines(string? dateText, string? newEmail)
    {
        // At most three lines are built: the restored date, the fixed RestoredOld line, and the
        // new-email line.
        var lines = new List<IReadOnlyList<EmailTextPart>>(3);
        if (!string.IsNullOrWhiteSpace(dateText))
        {
            // The date is the marked part, set between the RestoredUntil label and a closing
            // period.
            lines.Add(new EmailTextPart[]
            {
                new EmailTextPart(EmailSaveTexts.RestoredUntil, false),
                new EmailTextPart(dateText!, true),
                new EmailTextPart(".", false),
            });
        }

        // This line is always present, so the list is never empty even with no date and no email.
        lines.Add(new[] { new EmailTextPart(EmailSaveTexts.RestoredOld, false) });

        if (!string.IsNullOrWhiteSpace(newEmail))
            lines.Add(WithEmail(EmailSaveTexts.RestoredEmail, newEmail!));

        return lines;
    }

    /// <summary>
    /// Both the wait countdown and retry availability come from the same remaining-seconds value,
    /// so the countdown reaching zero is what enables retry.
    /// </summary>
    public static EmailFailureView Failure(EmailErrorInfo info, long nowMs, bool isSendingCode)
    {
        long wait = RemainingSeconds(info.WaitUntilMs, nowMs);
        bool retry = info.Retry != EmailRetry.None;
        bool support = info.Support;
        // Retry is enabled only with no wait left and no send in flight, and it shows busy while
        // sending. Support is primary only when there is no retry. Close is primary only when
        // neither retry nor support is offered.
        return new EmailFailureView(
            WaitText: wait > 0L ? (EmailSaveTexts.Wait + CountdownText(wait)) : null,
            ShowRetry: retry,
            RetryTitle: info.RetryTitle,
            RetryEnabled: retry && wait <= 0L && !isSendingCode,
            RetryBusy: retry && isSendingCode,
            ShowSupport: support,
            SupportIsPrimary: support && !retry,
            SupportTitle: EmailSaveTexts.SupportButton,
            CloseIsPrimary: !retry && !support,
            CloseTitle: EmailSaveTexts.Close);
    }

    public static EmailStepHeader Header(
        EmailStep step, EmailPurpose purpose, bool afterPay,
        string? linkedEmail, string? sentEmail, string? noSubsEmail,
        string? otherEmailMasked, string? claimedEmail, EmailErrorInfo error)
    {
        // Joins the lines into one flat list, putting a "\n" part between lines but not after the
        // last one.
        IReadOnlyList<EmailTextPart> Lines(IReadOnlyList<IReadOnlyList<EmailTextPart>> lines)
        {
            var merged = new List<EmailTextPart>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) merged.Add(new EmailTextPart("\n", false));
                merged.AddRange(lines[i]);
            }
            return merged;
        }

        // Saved, Changed and Claimed take their data from the step record itself. The other steps
        // use the arguments passed in. A null sentEmail for ChooseSub reaches PrefixWithEmail and
        // becomes an empty part. Unknown steps get an empty header.
        return step switch
        {
            EmailStep.EnterEmail => new EmailStepHeader(EnterEmailTitle(purpose),
                SingleText(EnterEmailSubtitle(purpose, afterPay)), EmailHeaderIcon.None),
            EmailStep.RestoreLinked => new EmailStepHeader(EmailSaveTexts.RestoreTitle,
                WithEmail(EmailSaveTexts.RestoreLinkedSubtitle, linkedEmail), EmailHeaderIcon.None),
            EmailStep.EnterCode => new EmailStepHeader(EmailSaveTexts.CodeTitle,
                SingleText(EmailSaveTexts.SentTo.Trim()), EmailHeaderIcon.None),
            EmailStep.ConfirmEmail => new EmailStepHeader(EmailSaveTexts.ConfirmTitle, System.Array.Empty<EmailTextPart>(), EmailHeaderIcon.None),
            EmailStep.Saved s => new EmailStepHeader(EmailSaveTexts.SavedTitle, SavedText(s.Email), EmailHeaderIcon.Success),
            EmailStep.Changed ch => new EmailStepHeader(EmailSaveTexts.ChangedTitle, ChangedText(ch.Email), EmailHeaderIcon.Success),
            EmailStep.ChooseSub => new EmailStepHeader(EmailSaveTexts.SubsTitle, SubsSubtitle(sentEmail!), EmailHeaderIcon.None),
            EmailStep.NoSubs => new EmailStepHeader(EmailSaveTexts.NoSubsTitle, Lines(NoSubsLines(noSubsEmail, otherEmailMasked)), EmailHeaderIcon.None),
            EmailStep.Claimed c => new EmailStepHeader(EmailSaveTexts.RestoredTitle, Lines(ClaimedLines(c.DateText, claimedEmail)), EmailHeaderIcon.Success),
            EmailStep.Failure => new EmailStepHeader(error.Title, SingleText(error.Message), EmailHeaderIcon.Failure),
            _ => new EmailStepHeader("", System.Array.Empty<EmailTextPart>(), EmailHeaderIcon.None),
        };
    }

    // ---------- Step ordering ----------

    public static int StepOrder(EmailStep step) => step switch
    {
        EmailStep.EnterEmail or EmailStep.RestoreLinked => 0,
        EmailStep.EnterCode or EmailStep.ConfirmEmail => 1,
        EmailStep.Claimed => 3,
        _ => 2,
    };

    /// <summary>
    /// Blank text gives an empty part list instead of a whitespace part, so callers can test the
    /// count to hide a subtitle.
    /// </summary>
    internal static IReadOnlyList<EmailTextPart> SingleText(string? text) =>
        string.IsNullOrWhiteSpace(text) ? System.Array.Empty<EmailTextPart>() :
            new[] { new EmailTextPart(text!, false) };
}
