namespace TalriRia.Services;

/// <summary>UI-friendly envelope around "did something go wrong".</summary>
public sealed record MonitorHealth(
    MonitorHealthLevel Level,
    string Title,
    string Detail);
