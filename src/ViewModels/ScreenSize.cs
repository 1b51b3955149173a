/*
 * Four size classes for the screen, declared from Compact up to XLarge.
 */
namespace TalriRia.ViewModels
{
    public enum ScreenSize
    {
        Compact,
        Medium,
        Large,
        XLarge
    }
}
