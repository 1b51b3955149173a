using TalriRia.Services.Email;

namespace TalriRia.Tests;

public class EmailAddressRulesTests
{
    [Theory]
    [InlineData("ivan@mail.example.ru", true)]
    [InlineData("ivan@localhost", false)]
    [InlineData("iv an@mail.ru", false)]
    [InlineData("ivan@@mail.ru", false)]
    [InlineData("ivan@mail..ru", false)]
    [InlineData("ivan@mail.ru\n", false)]
    [InlineData(null, false)]
    public void ValidAddressHasOneAtNoSpaceAndDottedDomain(string? email, bool expected) =>
        Assert.Equal(expected, EmailAddressRules.IsEmailValid(email));

    [Fact]
    public void AddressLongerThan254IsInvalid() =>
        Assert.False(EmailAddressRules.IsEmailValid(new string('a', 247) + "@mail.ru"));

    [Theory]
    [InlineData("Ivan@GMAIL.ru", "Ivan@gmail.com")]
    [InlineData("a@b@yadex.ru", "a@b@yandex.ru")]
    [InlineData("ivan@gmail.com", null)]
    [InlineData("@gmail.ru", null)]
    public void TypoDomainAfterLastAtIsFixed(string email, string? expected) =>
        Assert.Equal(expected, EmailAddressRules.SuggestEmailFix(email));

    [Theory]
    [InlineData("a@ya", "yandex.ru,ya.ru")]
    [InlineData("a@YA.RU", "")]
    [InlineData("a@b@", "")]
    public void DomainSuggestionsFilterByTypedPrefix(string input, string expected)
    {
        TalriRia.Services.Email.EmailTextOverrides.Update(new TalriRia.Services.Email.EmailConfig()); // the built-in list, not one a /main test left
        Assert.Equal(expected, string.Join(",", EmailAddressRules.EmailDomainSuggestions(input)));
    }

    [Fact]
    public void WithoutAtAllDomainsAreSuggested() =>
        Assert.Contains("gmail.com", EmailAddressRules.EmailDomainSuggestions("ivan"));

    [Theory]
    [InlineData("ivan@gm", "ivan@gmail.com")]
    [InlineData("ivan", "ivan@gmail.com")]
    public void ApplyingDomainKeepsLocalPart(string input, string expected) =>
        Assert.Equal(expected, EmailAddressRules.ApplyEmailDomain(input, "gmail.com"));
}
