/*
 * Actions a tray menu item can trigger, from navigation to toggling the VPN and exiting.
 */
namespace TalriRia.Views
{
    public enum TrayMenuAction
    {
        Home,
        Support,
        Profile,
        ToggleVpn,
        Exit
    }
}
