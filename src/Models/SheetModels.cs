/*
 * Enums for sheet kinds, VPN health stages and text segment types; None or Plain comes first, so
 * it is each enum's default value.
 */
namespace TalriRia.Models;

public enum SheetKind
{
    None,
    FaqAnswer,
    About,
    Share,
    Qr,
    ModeMoved
}

public enum VpnHealth
{
    None,
    Checking,
    Repairing,
    Rechecking,
    Refreshing,
    Protected,
    Problem
}

public enum TextSegmentType
{
    Plain,
    Link,
    Email,
    Phone
}
