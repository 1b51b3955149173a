/*
 * Four stages for loading main data, from before loading to success or error.
 */
namespace TalriRia.ViewModels
{
    public enum MainDataLoadingState
    {
        Initial,
        Loading,
        Success,
        Error
    }
}
