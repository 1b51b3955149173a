namespace TalriRia.Services;

/// <summary>
/// Снимок счётчиков трафика голосового пути.
/// </summary>
public sealed record VoicePathView(
    ulong Up, ulong Down,
    long  PktUp, long  PktDown,
    int   Flows,
    long  AgoMs,
    ulong RecentUp, ulong RecentDown,
    ulong AudioUp, ulong AudioDown,
    ulong VideoUp, ulong VideoDown);
