/*
 * Enumerates eleven view modes; Monitor, valued zero, is the default value.
 */
namespace WinBtop;

internal enum ViewMode
{
    Monitor,
    Usb,
    Services,
    Network,
    Startup,
    Events,
    Drivers,
    Security,
    Tasks,
    Firewall,
    Users
}
