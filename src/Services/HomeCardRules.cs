namespace TalriRia.Services;

/// <summary>
/// Pure decision rules for the home card zones — no I/O, no UI framework surface.
/// </summary>
public static class HomeCardRules
{
    /// <summary>
    /// Two dots, as shown while the card is loading.
    /// </summary>
    public const string LoadingTitle = "Загрузка..";
    public const string LoadedFallbackText = "Данные загружены";
    public const string ActiveTitle = "Подписка активна";
    /// <summary>
    /// Heading shown while there is no title yet and the user has no subscription.
    /// </summary>
    public const string WelcomeTitle = "Добро пожаловать!";

    /// <summary>Loading state only when a title is wanted AND the main flow hasn't errored.</summary>
    public static bool LoadingShown(bool cardLoading, bool mainError) => cardLoading && !mainError;

    /// <summary>
    /// Loading title, else the main title. The "no title" fallback depends on whether the user has a
    /// subscription: with one it is "Подписка активна"; without one it is a welcome greeting.
    /// </summary>
    public static string Title(bool loadingShown, string? mainTitle, bool subscriptionActive) =>
        loadingShown ? LoadingTitle
            : (string.IsNullOrWhiteSpace(mainTitle) ? (subscriptionActive ? ActiveTitle : WelcomeTitle) : mainTitle);

    /// <summary>Main text, else the generic loaded fallback.</summary>
    public static string Text(string? mainText) => string.IsNullOrEmpty(mainText) ? LoadedFallbackText : mainText;

    /// <summary>Second button shows only when it has a label and the card is not in loading.</summary>
    public static bool ButtonVisible(bool secondBtnVisible, bool loadingShown) => secondBtnVisible && !loadingShown;
}
