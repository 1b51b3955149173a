namespace TalriRia.Services;

/// <summary>Why the Home switch is blocked (SwitchBlockRule).</summary>
public enum SwitchBlock { None, Loading, GettingKey, NoInternet, ApiError, ServerChange }
