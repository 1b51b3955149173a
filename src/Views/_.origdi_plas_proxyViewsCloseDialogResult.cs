/*
 * The two choices the close dialog returns: minimize or close.
 */
namespace TalriRia.Views
{
    public enum CloseDialogResult
    {
        Minimize,
        Close
    }
}
