using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Calrivel.Models;
using Calrivel.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Calrivel.Networking
{
    /// <summary>
    /// The provider's account and server API, at the address in the ApiUrl setting. Calls after
    /// sign-in carry the token that sign-in stored. Answers are JSON envelopes: "success" holds
    /// the data, "message" tells what went wrong.
    /// </summary>
    static class ApiManager
    {
        public static event Action OnSignedIn;
        public static event Action<string> OnFailedSignIn;

        internal static async Task<RestResponse> SendAsync(string resource, Method method, Action<RestRequest> build = null)
        {
            using (RestClient client = new RestClient(new RestClientOptions(Settings.Default.ApiUrl) { Timeout = TimeSpan.FromSeconds(15) }))
            {
                RestRequest request = new RestRequest(resource, method);
                if (SettingsHelper.Token != null)
                    request.AddHeader("Authorization", "Bearer " + SettingsHelper.Token.access_token);
                build?.Invoke(request);
                return await client.ExecuteAsync(request).ConfigureAwait(false);
            }
        }

        internal static RestResponse Send(string resource, Action<RestRequest> build = null)
        {
            return SendAsync(resource, Method.Get, build).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The "success" part of a good answer; null for any other.
        /// </summary>
        internal static JToken Success(RestResponse response)
        {
            return response.IsSuccessful ? JObject.Parse(response.Content)["success"] : null;
        }

        private static string Message(RestResponse response)
        {
            try
            {
                return (string)JObject.Parse(response.Content)["message"];
            }
            catch
            {
                return response.ErrorMessage ?? response.StatusDescription;
            }
        }

        /// <summary>
        /// Resolves the API's host and asks it for a ping.
        /// </summary>
        public static bool initializeInternet()
        {
            try
            {
                Dns.GetHostAddresses(new Uri(Settings.Default.ApiUrl).Host);
                return Send("ping").IsSuccessful;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("initializeInternet: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns at once; the answer comes through OnSignedIn, after the account and its token
        /// are stored, or through OnFailedSignIn with the server's message.
        /// </summary>
        public static void CheckLogin(string username, string password)
        {
            Task.Run(() =>
            {
                string failure;
                try
                {
                    RestResponse response = SendAsync("oauth/token", Method.Post, r => r.AddParameter("grant_type", "password").AddParameter("username", username).AddParameter("password", password)).GetAwaiter().GetResult();
                    failure = response.IsSuccessful ? null : Message(response);
                    if (failure == null)
                    {
                        SettingsHelper.Token = JsonConvert.DeserializeObject<Token>(response.Content);
                        SettingsHelper.Username = username;
                        SettingsHelper.Password = password;
                    }
                }
                catch (Exception e)
                {
                    failure = e.Message;
                }

                if (failure == null)
                    OnSignedIn?.Invoke();
                else
                    OnFailedSignIn?.Invoke(failure);
            });
        }

        /// <summary>
        /// Fetches the server's OpenVPN configs for both transports, as OpenVPNManager.Connect
        /// waits for them.
        /// </summary>
        public static void GetOpenVPNConfigs(long serverId)
        {
            SettingsHelper.FetchingConfig = true;
            try
            {
                JToken configs = Success(Send("servers/{id}/openvpn", r => r.AddUrlSegment("id", serverId))) ?? throw new Exception("no configs for server " + serverId);
                SettingsHelper.OpenVpnConfigTCP = (string)configs["tcp"];
                SettingsHelper.OpenVpnConfigUDP = (string)configs["udp"];
                SettingsHelper.OpenVpnServerID = serverId;
                SettingsHelper.ConfigFetchError = false;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("GetOpenVPNConfigs: " + e.Message);
                SettingsHelper.ConfigFetchError = true;
            }
            finally
            {
                SettingsHelper.FetchingConfig = false;
            }
        }

        /// <summary>
        /// The account's WireGuard config for a server; null when the API can't be reached.
        /// </summary>
        public static Wireguard GetWireguardConfig(long serverId)
        {
            return JsonConvert.DeserializeObject<Wireguard>(Send("servers/{id}/wireguard", r => r.AddUrlSegment("id", serverId)).Content);
        }

        /// <summary>
        /// Where the API places this machine's public address, and for each local address the
        /// public one it shows; null on failure.
        /// </summary>
        public static LocationInformation GeoIP()
        {
            try
            {
                LocationInformation location = Success(Send("geoip")).ToObject<LocationInformation>();
                location.socketbinds = new List<localpublicpair>();
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                {
                    foreach (IPAddress local in adapter.GetIPProperties().UnicastAddresses.Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                    {
                        try
                        {
                            HttpWebRequest request = WebRequest.CreateHttp(new Uri(new Uri(Settings.Default.ApiUrl), "ping"));
                            request.Timeout = 4000;
                            request.ConnectionGroupName = local.ToString();
                            request.ServicePoint.BindIPEndPointDelegate = (point, remote, retries) => new IPEndPoint(local, 0);
                            using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                            {
                                location.socketbinds.Add(new localpublicpair() { local = local.ToString(), @public = JsonConvert.DeserializeObject<PingInfo>(reader.ReadToEnd()).request_ip });
                            }
                        }
                        catch (Exception e)
                        {
                            AppCoordinator.DebugOutput("GeoIP from " + local + ": " + e.Message);
                        }
                    }
                }
                return location;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("GeoIP: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The API's answer as plain dictionaries, or throws its message when the change is
        /// refused; a changed password is stored for the next sign-in.
        /// </summary>
        public static async Task<Dictionary<string, object>> SetPasswordAsync(string password)
        {
            RestResponse response = await SendAsync("account/password", Method.Post, r => r.AddParameter("password", password)).ConfigureAwait(false);
            if (!response.IsSuccessful)
                throw new Exception(Message(response));
            SettingsHelper.Password = password;
            return (Dictionary<string, object>)Plain(JObject.Parse(response.Content));
        }

        private static object Plain(JToken token)
        {
            return token is JObject o ? o.Properties().ToDictionary(p => p.Name, p => Plain(p.Value)) : token.ToObject<object>();
        }

        /// <summary>
        /// Sends a support ticket with its files; returns the API's reply, or throws its message.
        /// </summary>
        public static async Task<string> HelpScoutRequest(string email, string fullname, string body, string subject, string[] attachments)
        {
            RestResponse response = await SendAsync("support/ticket", Method.Post, r =>
            {
                r.AlwaysMultipartFormData = true;
                r.AddParameter("email", email).AddParameter("name", fullname).AddParameter("subject", subject).AddParameter("body", body);
                foreach (string file in attachments)
                    r.AddFile("attachments", file);
            }).ConfigureAwait(false);
            if (!response.IsSuccessful)
                throw new Exception(Message(response));
            return (string)Success(response)["message"];
        }

        /// <summary>
        /// Reads the newest version and its release notes; false when that fails.
        /// </summary>
        public static bool UpdateCheck()
        {
            try
            {
                JToken version = Success(Send("version"));
                SettingsHelper.latestversion = (string)version["version"] ?? "";
                SettingsHelper.releasenotes = (string)version["releasenotes"] ?? "";
                return true;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("UpdateCheck: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves the newest installer in the temporary Calrivel folder, where the updater is
        /// copied to run it.
        /// </summary>
        public static bool DownloadLatest()
        {
            try
            {
                RestResponse response = Send("version/installer");
                if (!response.IsSuccessful)
                    return false;
                string folder = Path.Combine(Path.GetTempPath(), "Calrivel");
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, "CalrivelSetup.exe"), response.RawBytes);
                return true;
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("DownloadLatest: " + e.Message);
                return false;
            }
        }
    }
}
