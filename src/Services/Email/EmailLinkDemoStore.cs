/*
 * Keeps one shared, mutable email value and wrong-attempt count; Reset returns both to null and
 * zero.
 */
namespace TalriRia.Services.Email;

public sealed class EmailLinkDemoStore
{
    public static readonly EmailLinkDemoStore Shared = new();

    public string? CodeEmail { get; set; }

    public int WrongAttempts { get; set; }

    public void Reset()
    {
        CodeEmail = null;
        WrongAttempts = 0;
    }
}
