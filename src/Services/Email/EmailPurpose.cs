/*
 * Names the three purposes of an email code and converts them to and from their text forms.
 */
namespace TalriRia.Services.Email;

public enum EmailPurpose
{
    Link,
    Restore,
    Change,
}

public static class EmailPurposeExtensions
{
    /// <summary>
    /// Any value outside the three named members is sent as "link".
    /// </summary>
    public static string Wire(this EmailPurpose purpose) => purpose switch
    {
        EmailPurpose.Restore => "restore",
        EmailPurpose.Change => "change",
        _ => "link",
    };

    /// <summary>
    /// Accepts only the capitalized, upper-case and lower-case spellings, so "lInk" gives null.
    /// </summary>
    public static EmailPurpose? ParsePurpose(string? name) => name switch
    {
        "Link" or "LINK" or "link" => EmailPurpose.Link,
        "Restore" or "RESTORE" or "restore" => EmailPurpose.Restore,
        "Change" or "CHANGE" or "change" => EmailPurpose.Change,
        _ => null,
    };
}
