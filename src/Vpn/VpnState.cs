/*
 * Defines the VPN connection states that the tray app polls and displays.
 */
namespace VeltaNex.Vpn
{
    internal enum VpnState { Disconnected, Connecting, Connected, Reconnecting, Disconnecting, AuthenticationFailed, Error }
}
