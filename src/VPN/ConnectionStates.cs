/*
 * Five states of a connection, with failure kept as its own state.
 */
namespace Calrivel.VPN
{
    public enum ConnectionStates
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }
}
