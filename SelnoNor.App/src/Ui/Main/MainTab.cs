/*
 * Names the three main tabs: servers, VPN and profile.
 */
namespace SelnoNor.App.Ui.Main;

public enum MainTab
{
    Servers,
    Vpn,
    Profile
}
