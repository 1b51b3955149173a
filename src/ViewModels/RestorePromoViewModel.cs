using CommunityToolkit.Mvvm.Input;
using TalriRia.Services.Email;

namespace TalriRia.ViewModels;

/// <summary>
/// The one-time restore promo (RestorePromoView): its texts and the two answers. Start opens the e-mail
/// sheet for restoring; later only closes the promo.
/// </summary>
public sealed partial class RestorePromoViewModel
{
    private readonly Action _start;
    private readonly Action _later;

    public RestorePromoViewModel(Action start, Action later)
    {
        _start = start;
        _later = later;
    }

    public string PromoTitleText => EmailSaveTexts.PromoTitle;
    public string PromoSubtitleText => EmailSaveTexts.PromoSubtitle;
    public string PromoStep1Title => EmailSaveTexts.PromoStep1Title;
    public string PromoStep1Text => EmailSaveTexts.PromoStep1Text;
    public string PromoStep2Title => EmailSaveTexts.PromoStep2Title;
    public string PromoStep2Text => EmailSaveTexts.PromoStep2Text;
    public string PromoStep3Title => EmailSaveTexts.PromoStep3Title;
    public string PromoStep3Text => EmailSaveTexts.PromoStep3Text;
    /// <summary>The texts have no start key of their own; the button names what it opens.</summary>
    public string PromoStartText => EmailSaveTexts.RestoreTitle;
    public string PromoLaterText => EmailSaveTexts.PromoLater;

    [RelayCommand]
    private void PromoStart() => _start();

    [RelayCommand]
    private void PromoLater() => _later();
}
