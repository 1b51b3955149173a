namespace TalriRia.Services.Email;

/// <summary>Icon above an e-mail sheet step.</summary>
public enum EmailHeaderIcon { None, Success, Failure }
