namespace TalriRia.Services.Email;

/// <summary>State of the code row.</summary>
public enum EmailCodeStatusKind { None, Checking, Wrong, Expired, Error }
