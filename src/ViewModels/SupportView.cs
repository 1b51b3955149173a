/*
 * The two views the support area can show: a landing view or a chat.
 */
namespace TalriRia.ViewModels
{
    public enum SupportView
    {
        Landing,
        Chat
    }
}
