/*
 * Holds a ping reply's requesting IP and an authenticated flag.
 */
namespace Calrivel.Models
{
    public class PingInfo
    {
        public string request_ip { get; set; }
        public bool authenticated { get; set; }
    }
}
