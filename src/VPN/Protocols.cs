/*
 * Five VPN protocols that a value of this type can name.
 */
namespace Calrivel.VPN
{
    public enum Protocols
    {
        OpenVPN,
        WireGuard,
        IKEv2,
        L2TP,
        PPTP
    }
}
