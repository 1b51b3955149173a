namespace TalriRia.Models;

/// <summary>How traffic is routed: everything through the VPN, the smart split, or chosen sites only. Kept in settings as "full"/"smart"/"sites";
/// numbered as /main's allowed_modes and the service's routing_mode (0 smart, 1 full, 2 sites).</summary>
public enum RoutingMode { Smart, Full, Sites }
