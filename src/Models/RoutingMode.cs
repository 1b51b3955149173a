namespace TalriRia.Models;

/// <summary>How traffic is routed: everything through the VPN, the smart split, or chosen sites only. Kept in settings as "full"/"smart"/"sites".</summary>
public enum RoutingMode { Full, Smart, Sites }
