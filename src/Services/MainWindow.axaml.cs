using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalriRia.Services;

/// <summary>Per-service snapshot for the Traffic Manager panel.</summary>
public sealed record ServiceView(
    string Key,
    string Name,
    ServicePath Path,
    ulong DirectDown,
    ulong VpnDown,
    double DirectRate,
    double VpnRate,
    double DirectShare,
    string Reason,
    string Strategy,
    ulong QuicDown);
