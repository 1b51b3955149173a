namespace TalriRia.Services;

/// <summary>
/// What happened to one desynchronization request. Callers act on this instead
/// of assuming a toggle succeeded.
/// </summary>
/// <param name="Revision">
/// Monotonic per-engine counter. A caller should drop a late result whose
/// revision is older than the newest request.
/// </param>
public sealed record DesyncDeliveryResult(
    DesyncDeliveryKind Kind,
    long Revision = 0,
    bool Enabled = false,
    bool Active = false);
