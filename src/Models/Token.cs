/*
 * Maps a token response to its JSON keys: the token type, access token, expires_in and refresh
 * token. The class is marked for XML form when stored as a setting.
 */
using Newtonsoft.Json;
using System.Configuration;

namespace Calrivel.Models
{
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class Token
    {
        [JsonProperty("token_type")]
        public string token_type { get; set; }
        [JsonProperty("access_token")]
        public string access_token { get; set; }
        [JsonProperty("expires_in")]
        public long expires_in { get; set; }
        [JsonProperty("refresh_token")]
        public string refresh_token { get; set; }
    }
}
