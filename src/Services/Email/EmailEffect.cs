namespace TalriRia.Services.Email;

/// <summary>Side effects the e-mail flow asks the view for.</summary>
public enum EmailEffect { FocusCode, RefreshMain, HideKeyboard, HapticSuccess, HapticWarning, HapticError }
