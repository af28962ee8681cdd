/*
 * Maps a WireGuard config response. success nests config, which holds one interface section
 * (private key, address, DNS) and one peer section (public key, allowed IPs, endpoint, keepalive).
 */
namespace Calrivel.Models
{
    public class Wireguard
    {
        public string message { get; set; }
        public wg_config success { get; set; }
        public string error { get; set; }

    }
    public class wg_config
    {
        public wg_interfaces config { get; set; }
    }
    public class wg_interfaces
    {
        /// <summary>
        /// The @ only escapes the C# keyword, so the property's name is interface.
        /// </summary>
        public wg_interface @interface { get; set; }
        public wg_peer peer { get; set; }
    }
    public class wg_interface
    {
        public string private_key { get; set; }
        public string address { get; set; }
        public string dns { get; set; }
    }
    public class wg_peer
    {
        public string public_key { get; set; }
        public string allowed_ips { get; set; }
        public string endpoint { get; set; }
        /// <summary>
        /// Keepalive is kept as a string, like every value in these classes.
        /// </summary>
        public string persistent_keepalive { get; set; }
    }
}
