using TalriRia.Services;

namespace TalriRia.Tests;

public class HomeCardRulesTests
{
    [Theory]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void LoadingShowsOnlyWithoutMainError(bool cardLoading, bool mainError, bool expected) =>
        Assert.Equal(expected, HomeCardRules.LoadingShown(cardLoading, mainError));

    [Theory]
    [InlineData(true, "Title", false, HomeCardRules.LoadingTitle)]
    [InlineData(false, "Title", false, "Title")]
    [InlineData(false, " ", true, HomeCardRules.ActiveTitle)]
    [InlineData(false, null, false, HomeCardRules.WelcomeTitle)]
    public void TitleFallsBackBySubscription(bool loading, string? mainTitle, bool active, string expected) =>
        Assert.Equal(expected, HomeCardRules.Title(loading, mainTitle, active));

    [Theory]
    [InlineData("", HomeCardRules.LoadedFallbackText)]
    [InlineData("Body", "Body")]
    public void TextFallsBackWhenEmpty(string? mainText, string expected) =>
        Assert.Equal(expected, HomeCardRules.Text(mainText));

    [Theory]
    [InlineData(true, false, true)]
    [InlineData(true, true, false)]
    [InlineData(false, false, false)]
    public void SecondButtonHidesWhileLoading(bool secondVisible, bool loading, bool expected) =>
        Assert.Equal(expected, HomeCardRules.ButtonVisible(secondVisible, loading));

    [Fact]
    public void OfferPriceReadsPlanPricesWrittenWithTheRubleSign()
    {
        var price = HomeOffer.ComputePrice([("Месяц", "monthly", "199 ₽"), ("Год", "yearly", "1 990 ₽")]);
        Assert.Equal((166, 1990, (int?)199), (price!.PerMonthRub, price.TotalRub, price.MonthlyPlanRub));
    }
}
