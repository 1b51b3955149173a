namespace TalriRia.Services;

/// <summary>
/// One renewal-lifecycle toast, fully resolved.
/// </summary>
public sealed record RenewalToast(string Stage, string Title, string Message, bool Reminder)
{
    /// Hero image path, or null.
    public string? HeroPath { get; init; }
    /// Logo image path, or null.
    public string? LogoPath { get; init; }
    /// Asset attribution, or null.
    public string? Attribution { get; init; }
    /// Progress for the stage ring, or null.
    public double? Progress { get; init; }
    public string? ProgressLabel { get; init; }
    public string? ProgressStatus { get; init; }
    public bool Debug { get; init; }
    /// <summary>
    /// Defaults to "default" when the initializer omits it.
    /// </summary>
    public string Variant { get; init; } = "default";
}
