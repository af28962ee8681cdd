using System.Net;
using System.Net.Sockets;
using Calrivel;
using Calrivel.Models;
using Calrivel.Networking;
using Calrivel.Properties;
using Calrivel.Stubs;
using Xunit;

// The app keeps its state in statics and settings, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the stand-in API server on a free port of 127.0.0.1 for each test, points the app's
/// ApiUrl setting at it, and begins each test with the default settings.
/// </summary>
public abstract class ApiTest : IAsyncLifetime
{
    protected ApiServer Api;

    public async Task InitializeAsync()
    {
        Settings.Default.Reset();
        Api = new ApiServer(AppContext.BaseDirectory);
        await Api.StartAsync(FreePort());
        PointAt(Api.Url);
    }

    public async Task DisposeAsync()
    {
        await Api.DisposeAsync();
    }

    protected static void PointAt(string url)
    {
        Settings.Default.ApiUrl = url;
        Settings.Default.Save();
    }

    protected static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected static Task<T> Within<T>(Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(30));

    /// <summary>
    /// Signs in through ApiManager; null when it worked, else the failure message.
    /// </summary>
    protected static async Task<string> SignIn(string email, string password)
    {
        TaskCompletionSource<string> result = new();
        Action signedIn = () => result.TrySetResult(null);
        Action<string> failed = message => result.TrySetResult(message);
        ApiManager.OnSignedIn += signedIn;
        ApiManager.OnFailedSignIn += failed;
        try
        {
            ApiManager.CheckLogin(email, password);
            return await Within(result.Task);
        }
        finally
        {
            ApiManager.OnSignedIn -= signedIn;
            ApiManager.OnFailedSignIn -= failed;
        }
    }

    protected static async Task FetchServers()
    {
        TaskCompletionSource<bool> updated = new();
        Action done = () => updated.TrySetResult(true);
        DataFetch.ServersUpdated += done;
        try
        {
            DataFetch.GetServers();
            await Within(updated.Task);
        }
        finally
        {
            DataFetch.ServersUpdated -= done;
        }
    }

    protected static Server ServerFor(long id)
    {
        Serverinfo s = SettingsHelper.ServersList.Single(x => x.id == id);
        return new Server(s.id, s.name, s.ip_address, s.country, false, s.recommended, s.hostname, s.server_status, s.protocols, s.server_load, s.server_load_auto, s.load_range, s.openvpn_port_tcp, s.openvpn_port_udp, s.tags, s.available, s.app_default);
    }
}
