namespace TalriRia.Services.Email;

/// <summary>How an e-mail API call ended.</summary>
public enum EmailApiResultKind { Success, HttpError, Network }
