namespace TalriRia.Services.Email;

/// <summary>What the retry button of an e-mail error does.</summary>
public enum EmailRetry { None, SendCode, EditEmail, BackToCode, BackToConfirm, BackToSubs }
