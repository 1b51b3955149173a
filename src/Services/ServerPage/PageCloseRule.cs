namespace TalriRia.Services.ServerPage;

public static class PageCloseRule
{
    /// <summary>
    /// A failure on the current page gives the same result as no failure: History if possible, else
    /// Close.
    /// </summary>
    public enum Back { History, Restore, Close }

    /// Ошибка на фоновом URL возврата — «назад» ведёт на Restore, а не в историю.
    public static Back Decide(bool canGoBack, bool failed, bool failedIsCurrent = true) =>
        failed
            ? failedIsCurrent ? (canGoBack ? Back.History : Back.Close) : Back.Restore
            : canGoBack ? Back.History
            : Back.Close;
}
