using System.Collections.Generic;

namespace TalriRia.Services.Email;

/// <summary>
/// The wizard steps' headline block: title, subtitle parts and icon.
/// </summary>
public sealed record EmailStepHeader(
    string Title,
    IReadOnlyList<EmailTextPart> Subtitle,
    EmailHeaderIcon Icon);
