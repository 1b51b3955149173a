/*
 * Enums for the support view (Landing or Chat) and screen sizes, numbered 0 to 3 from Compact to
 * XLarge.
 */
using TalriRia.Models;

namespace TalriRia.ViewModels;

public enum SupportView
{
    Landing,
    Chat,
}

public enum ScreenSize
{
    Compact,
    Medium,
    Large,
    XLarge
}
