namespace Calrivel.VPN
{
    /// <summary>
    /// The transport that OpenVPN runs over.
    /// </summary>
    public enum Transports
    {
        TCP,
        UDP
    }
}
