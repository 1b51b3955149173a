/*
 * Helpers for the page header: whether the back button is enabled, and whether a background colour
 * is light.
 */
namespace TalriRia.Services.ServerPage;

public static class PageHeaderRule
{
    public const double DisabledAlpha = 0.35;

    public static bool BackEnabled(PageCloseRule.Back action) => action != PageCloseRule.Back.Close;

    /// <summary>
    /// Weighted brightness above one half, e.g. white gives 1 (light) and pure red gives 0.299
    /// (dark).
    /// </summary>
    public static bool IsLight(byte r, byte g, byte b) =>
        (0.299 * r + 0.587 * g + 0.114 * b) / 255 > 0.5;
}
