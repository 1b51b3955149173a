using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

/// <summary>The Home card's second button and the no-subscription offer (/main <c>main.home_offer</c>).</summary>
public partial class MainViewModel
{
    /// <summary>The offer's texts; null while Home shows no offer.</summary>
    public OfferTexts? HomeOfferTexts { get; private set; }

    /// <summary>The offer's benefit rows, drawn by HomePage.BuildInfoRow.</summary>
    public IReadOnlyList<HomeOfferBenefitRow> HomeOfferRows { get; private set; } = [];

    partial void OnMainDataChanged(MainResponse? value) => UpdateHomeOffer();

    partial void OnMainDataLoadingStateChanged(MainDataLoadingState value) => UpdateHomeOffer();

    private void UpdateHomeOffer()
    {
        var config = MainData?.Main?.HomeOffer;
        OfferTexts? texts = null;
        if (HomeOffer.IsOfferState(config, IsSubscriptionActive, IsMainError, MainData?.MainBtn, MainData?.Tariffs?.Accept == true))
        {
            var price = HomeOffer.ComputePrice(MainData?.Tariffs?.Plans?.Select(p => (p.Name, p.Type, p.PriceCurrent ?? "")));
            // A past expiry date means the subscription ran out rather than never existed.
            var expired = (MainData?.Main?.SubExpireTs ?? MainData?.SubExpireTs) > 0;
            texts = HomeOffer.ResolveTexts(config, price, expired);
        }

        HomeOfferTexts = texts;
        HomeOfferRows = texts?.Benefits.Select((b, i) => new HomeOfferBenefitRow
        {
            Text = b.Text,
            Icon = Geometry.Parse(HomeOffer.IconPath(b.IconKey)),
            ShowDivider = i > 0
        }).ToList() ?? [];
        OnPropertyChanged(nameof(HomeOfferTexts));
        OnPropertyChanged(nameof(HomeOfferRows));
    }

    /// <summary>The card's second button opens its link from /main.</summary>
    [RelayCommand]
    private void OpenHomeButton()
    {
        var link = MainData?.SecondBtnLink;
        if (!string.IsNullOrEmpty(link)) OpenInBrowser(link);
    }
}
