using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services.Email;

namespace TalriRia.ViewModels;

/// <summary>
/// Карточка подписки в панели привязки email: заголовок, строка с
/// подробностями и кнопка переноса на аккаунт. Неперемещаемая карточка
/// показывается приглушённой, и команда переноса для неё ничего не делает.
/// </summary>
public sealed partial class EmailSubCardViewModel : ObservableObject
{
    private readonly EmailSub _sub;
    private readonly Action<EmailSub> _claim;

    [ObservableProperty] private bool _isMoving;
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private string _buttonText = "";

    public EmailSubCardViewModel(EmailSubCard card, Action<EmailSub> claim)
    {
        _sub = card.Sub;
        _claim = claim;
        Title = card.Title;
        Line = card.Line;
        HasLine = !string.IsNullOrEmpty(card.Line);
        CanMove = card.CanMove;
        // Dimming follows only CanMove and is set once, so turning IsEnabled off does not change
        // the opacity.
        CardOpacity = card.CanMove ? 1.0 : 0.55;
    }

    public string SubId => _sub.SubId;
    public string Title { get; }
    public string Line { get; }
    public bool HasLine { get; }
    public bool CanMove { get; }
    public double CardOpacity { get; }

    [RelayCommand]
    private void Claim()
    {
        // Both checks are needed. CanMove is fixed for the card, while IsEnabled can be switched
        // off later, and either one stops the claim.
        if (CanMove && IsEnabled) _claim(_sub);
    }
}
