/*
 * Declares three enums: main data loading state, screen size and support view.
 */
namespace TalriRia.ViewModels;

public enum MainDataLoadingState
{
    Initial,
    Loading,
    Success,
    Error
}

public enum ScreenSize
{
    Compact,
    Medium,
    Large,
    XLarge
}

public enum SupportView
{
    Landing,
    Chat
}
