/*
 * Two close-dialog results; Minimize, value 0, is the default value.
 */
namespace TalriRia.Views;

public enum CloseDialogResult
{
    Minimize,
    Close
}
