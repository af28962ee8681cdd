/*
 * Runs each fetch on a thread-pool task and stores the results in SettingsHelper before raising
 * its event, so handlers run off the UI thread and can read the stored values. GetUserRelated
 * makes three requests in a fixed order, and each still runs when an earlier one failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrivel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calrivel.Networking
{
    /// <summary>
    /// Fetches the server list and the signed-in account's data in the background and reports
    /// through its events.
    /// </summary>
    static class DataFetch
    {
        public static event Action ServersUpdated;
        public static event Action<bool> UserRelatedFetched;

        /// <summary>
        /// Results of the latest GetUserRelated, set before its event fires; a later call
        /// overwrites them.
        /// </summary>
        public static bool gotService;
        public static bool gotProduct;
        public static bool gotProfile;

        /// <summary>
        /// Raises ServersUpdated whether or not the fetch worked; a failed fetch leaves the list
        /// as it was.
        /// </summary>
        public static void GetServers()
        {
            Task.Run(() =>
            {
                try
                {
                    Servers servers = JsonConvert.DeserializeObject<Servers>(ApiManager.Send("servers").Content);
                    // An error envelope deserialises with a null success, which counts as a
                    // failure here.
                    if (servers?.success != null)
                        SettingsHelper.ServersList = servers.success;
                    else
                        AppCoordinator.DebugOutput("GetServers: " + servers?.message);
                }
                catch (Exception e)
                {
                    AppCoordinator.DebugOutput("GetServers: " + e.Message);
                }
                ServersUpdated?.Invoke();
            });
        }

        /// <summary>
        /// Null for an unsuccessful status or any exception, so callers chain with ?. and treat
        /// null as not fetched.
        /// </summary>
        private static JToken Fetch(string resource)
        {
            try
            {
                return ApiManager.Success(ApiManager.Send(resource));
            }
            catch (Exception e)
            {
                AppCoordinator.DebugOutput("GetUserRelated " + resource + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The account's active service (its VPN credentials), its product and its profile;
        /// UserRelatedFetched(true) only when all three came back.
        /// </summary>
        public static void GetUserRelated(AppCoordinator caller)
        {
            Task.Run(() =>
            {
                // Only the first service whose status is "Active" counts; when none is active, the
                // stored credentials stay as they were.
                Service service = Fetch("account/services")?.ToObject<List<Service>>().FirstOrDefault(s => s.status == "Active");
                gotService = service != null;
                if (gotService)
                {
                    // The lower-case field wins; the capitalised one is read only when it is null.
                    SettingsHelper.authUsername = service.username ?? service.Username;
                    SettingsHelper.authPassword = service.password ?? service.Password;
                }
                // Called after each of the three steps, failed or not, so a non-null caller's
                // loader advances exactly three times per call.
                caller?.incrementLoader();

                Product product = Fetch("account/product")?["product"]?.ToObject<Product>();
                gotProduct = product != null;
                if (gotProduct)
                    SettingsHelper.Plan = product.name;
                caller?.incrementLoader();

                JToken profile = Fetch("account/profile");
                gotProfile = profile != null;
                if (gotProfile)
                {
                    SettingsHelper.Email = (string)profile["email"];
                    SettingsHelper.Fullname = (string)profile["fullname"];
                }
                caller?.incrementLoader();

                UserRelatedFetched?.Invoke(gotService && gotProduct && gotProfile);
            });
        }
    }
}
