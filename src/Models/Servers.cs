/*
 * Maps a server-list response onto a list of Serverinfo entries plus message and error strings,
 * using Newtonsoft.Json property names. The properties of both classes mirror the JSON keys. The
 * SettingsSerializeAs attribute marks Servers to be stored in XML form when kept as an application
 * setting.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Configuration;

namespace Calrivel.Models
{
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class Servers
    {
        [JsonProperty("success")]
        public List<Serverinfo> success { get; set; }
        [JsonProperty("message")]
        public string message { get; set; }
        [JsonProperty("error")]
        public string error { get; set; }
    }

    public class Serverinfo
    {
        [JsonProperty("id")]
        public long id { get; set; }
        [JsonProperty("hostname")]
        public string hostname { get; set; }
        [JsonProperty("ip_address")]
        public string ip_address { get; set; }
        [JsonProperty("country")]
        public string country { get; set; }
        [JsonProperty("name")]
        public string name { get; set; }
        /// <summary>
        /// OpenVPN has separate ports for the TCP and UDP transports.
        /// </summary>
        [JsonProperty("openvpn_port_tcp")]
        public int openvpn_port_tcp { get; set; }
        [JsonProperty("openvpn_port_udp")]
        public int openvpn_port_udp { get; set; }
        [JsonProperty("server_status")]
        public int server_status { get; set; }
        [JsonProperty("server_load")]
        public float server_load { get; set; }
        [JsonProperty("tags")]
        public List<string> tags { get; set; }
        [JsonProperty("protocols")]
        public List<string> protocols { get; set; }
        [JsonProperty("server_load_auto")]
        public float server_load_auto { get; set; }
        [JsonProperty("load_range")]
        public float load_range { get; set; }
        /// <summary>
        /// available, app_default, recommended and ultrahd_support arrive as integers, not
        /// booleans.
        /// </summary>
        [JsonProperty("available")]
        public int available { get; set; }
        [JsonProperty("app_default")]
        public int app_default { get; set; }
        [JsonProperty("recommended")]
        public int recommended { get; set; }
        [JsonProperty("ultrahd_support")]
        public int ultrahd_support { get; set; }
        /// <summary>
        /// Public field with no JsonProperty attribute. It holds -1 until code assigns it.
        /// Newtonsoft still serializes public fields, under the name pingtime.
        /// </summary>
        public long pingtime = -1;
    }
}
