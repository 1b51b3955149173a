namespace TalriRia.Services.Email;

/// <summary>
/// One discovered subscription drawn as a card. <see cref="CanMove"/> tells
/// whether the subscription can be moved.
/// </summary>
public sealed record EmailSubCard(
    EmailSub Sub,
    string   Title,
    string   Line,
    bool     CanMove);
