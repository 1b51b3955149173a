namespace TalriRia.Views;

public enum CloseDialogResult
{
    /// <summary>
    /// Minimize is the first member, so default(CloseDialogResult) is Minimize.
    /// </summary>
    Minimize, // Сховати в трей
    Close // Повністю закрити
}
