namespace TalriRia.Services.Email;

/// <summary>
/// Text of the status line at the code window. <see cref="IsError"/> selects the error styling.
/// </summary>
public sealed record EmailCodeStatus(EmailCodeStatusKind Kind, string Text)
{
    /// <summary>
    /// An expired code gets the same error styling as an error.
    /// </summary>
    public bool IsError => Kind is EmailCodeStatusKind.Error or EmailCodeStatusKind.Expired;
}

/// <summary>Text of the "send again" link and whether it can be used.</summary>
public sealed record EmailResendLink(string Text, bool Enabled);
