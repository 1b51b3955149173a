namespace TalriRia.Services.Email;

/// <summary>One text piece: bold and regular parts are separate pieces.</summary>
public sealed record EmailTextPart(string Text, bool Strong = false);

/// <summary>
/// State of the email field; the UI switches on <see cref="Kind"/>, not on the text.
/// </summary>
/// <param name="FixDomain">Suggested domain, otherwise <c>null</c>.</param>
public sealed record EmailSlot(
    EmailSlotKind Kind,
    string Text,
    string? FixDomain,
    IReadOnlyList<string> Chips);

/// <summary>
/// Geometry of the code input cells, calculated by the UI from the panel size.
/// </summary>
public sealed record EmailCodeCells(int Count, double Gap, double Width, double Height, double FontSize);
