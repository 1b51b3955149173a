using System.Collections.Generic;

namespace TalriRia.Services.Email;

/// <summary>
/// The subscription step's footer.
/// </summary>
public sealed record EmailSubsFooter(
    string AutopayNote,
    IReadOnlyList<EmailTextPart> OtherFound,
    bool ShowOtherEmailLink,
    IReadOnlyList<EmailTextPart>? MailWillChange = null);
