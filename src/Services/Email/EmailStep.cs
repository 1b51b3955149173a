using System.Collections.Generic;

namespace TalriRia.Services.Email;
/// <summary>Where the user is in the email-subscription wizard.</summary>
public abstract record EmailStep
{
    /// <summary>
    /// Private constructor closes the hierarchy: only the nested records can derive, so these ten
    /// are the only steps.
    /// </summary>
    private EmailStep() { }
    public sealed record EnterEmail : EmailStep;      // no email yet — ask for one
    public sealed record RestoreLinked : EmailStep;   // email shown (linked) — offer restore
    public sealed record EnterCode : EmailStep;
    public sealed record ConfirmEmail : EmailStep;
    public sealed record Saved(string Email) : EmailStep;   // email saved/valid — keep or Change
    public sealed record Changed(string Email) : EmailStep;
    /// <summary>
    /// Equality compares the Subs list by reference, not by contents.
    /// </summary>
    public sealed record ChooseSub(IReadOnlyList<EmailSub> Subs) : EmailStep;   // >1 live subs — pick one
    public sealed record NoSubs : EmailStep;          // nothing to claim
    public sealed record Claimed(string DateText) : EmailStep;
    public sealed record Failure : EmailStep;
}
