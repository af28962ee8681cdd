using System.Collections.Generic;

namespace Calrivel.Models
{
    /// <summary>
    /// Where the service places this machine's public address.
    /// </summary>
    public class LocationInformation
    {
        public string countryCode { get; set; }
        public string country { get; set; }
        public string ipAddress { get; set; }
        public string city { get; set; }
        /// <summary>
        /// For each local address, the public address the service saw when a request was bound to
        /// it.
        /// </summary>
        public List<localpublicpair> socketbinds { get; set; }
    }

    public class localpublicpair
    {
        public string local { get; set; }
        public string @public { get; set; }
    }
}
