/*
 * Drives VPNConnectionWrapper through sign-in, the server fetch and a connect for each protocol.
 * It then checks the config files written under Resources, the states and messages reported, and
 * how SettingsHelper ties the held OpenVPN config to one server. The Connect helper records every
 * state and message into shared lists, so a test that connects more than once clears messages
 * between attempts. Choosing a different CurrentServer resets OpenVpnServerID to -1, which is what
 * makes a second OpenVPN connect fetch a fresh config.
 */
using Calrivel;
using Calrivel.Networking;
using Calrivel.Networking.VPN;
using Calrivel.VPN;
using Xunit;

/// <summary>
/// Connecting through VPNConnectionWrapper, as the connect button does. The VPN programs
/// themselves (openvpn.exe, wireguard.exe, Windows' VPN client) are not on this machine, so each
/// attempt is followed as far as what it writes and reports.
/// </summary>
public class ConnectTests : ApiTest
{
    /// <summary>
    /// These collect every state and message from all connects in one test, in order; only the test
    /// itself clears them.
    /// </summary>
    private readonly List<ConnectionStates> states = new();
    private readonly List<string> messages = new();

    /// <summary>
    /// Returns once the wrapper reports the until state, not when connecting finishes. The handlers
    /// are attached before Connect so an early state is not missed, and TrySetResult lets that
    /// state recur without throwing.
    /// </summary>
    private async Task<VPNConnectionWrapper> Connect(Protocols protocol, long serverId, ConnectionStates until)
    {
        SettingsHelper.Protocol = protocol;
        VPNConnectionWrapper connection = new VPNConnectionWrapper();
        TaskCompletionSource<bool> reached = new();
        connection.StateChanged += state =>
        {
            states.Add(state);
            if (state == until)
                reached.TrySetResult(true);
        };
        connection.SendMessage += message => messages.Add(message);
        connection.Credentials = new ConnectionSettings("vpn-alice", "vpn-alice-pass");
        connection.CurrentServer = ServerFor(serverId);
        connection.Connect(true);
        await Within(reached.Task);
        return connection;
    }

    /// <summary>
    /// Reads a file the connection wrote under the Resources folder next to the test binaries.
    /// </summary>
    private static string Output(string file) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", file));

    [Fact]
    public async Task OpenVpn_FetchesTheServersConfig_AndWritesItWithTheServersAddressAndTransportPort()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));
        await FetchServers();
        // -1 marks no server's config as held, so connecting has to fetch server 21's config; the
        // check right after proves that it did.
        SettingsHelper.OpenVpnServerID = -1;

        SettingsHelper.Transport = Transports.TCP;
        (await Connect(Protocols.OpenVPN, 21, ConnectionStates.Connecting)).Disconnect();
        Assert.Equal(21, SettingsHelper.OpenVpnServerID);
        string config = Output("openvpn/config.ovpn");
        Assert.Contains("proto tcp", config);
        Assert.Contains("remote 192.0.2.21 443", config);
        Assert.DoesNotContain("explicit-exit-notify", config);
        Assert.Contains("auth-user-pass", config);
        Assert.Equal(new[] { "vpn-alice", "vpn-alice-pass" }, File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources/openvpn/credentials")));

        SettingsHelper.Transport = Transports.UDP;
        // Choosing server 12 drops the config held for 21, setting OpenVpnServerID back to -1, so
        // the UDP attempt writes a new file.
        SettingsHelper.CurrentServer = ServerFor(12);
        (await Connect(Protocols.OpenVPN, 12, ConnectionStates.Connecting)).Disconnect();
        config = Output("openvpn/config.ovpn");
        Assert.Contains("proto udp", config);
        // TCP used port 443 and no explicit-exit-notify; UDP uses 1195 and adds it.
        Assert.Contains("remote 192.0.2.12 1195", config);
        Assert.Contains("explicit-exit-notify", config);
    }

    [Fact]
    public async Task EachProtocol_GetsItsOwnKindOfConnection()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));
        await FetchServers();

        (await Connect(Protocols.WireGuard, 21, ConnectionStates.Error)).Dispose();
        string config = Output("wireguard/Calrivel.conf");
        Assert.Contains("Address = 10.64.1.23/32", config);
        Assert.Contains("Endpoint = 192.0.2.21:51820", config);
        Assert.Contains("PersistentKeepalive = 25", config);
        Assert.StartsWith("Wireguard error", messages.Last());

        foreach (Protocols protocol in new[] { Protocols.IKEv2, Protocols.L2TP, Protocols.PPTP })
        {
            // Cleared for each protocol so that Single proves each attempt reports exactly one
            // message.
            messages.Clear();
            (await Connect(protocol, 31, ConnectionStates.Error)).Dispose();
            Assert.StartsWith("Windows VPN error", messages.Single());
        }
    }

    [Fact]
    public async Task OpenVpnConfigs_AreKeptForTheirServer_UntilAnotherServerIsChosen()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));
        await FetchServers();

        ApiManager.GetOpenVPNConfigs(21);
        Assert.Equal(21, SettingsHelper.OpenVpnServerID);
        Assert.False(SettingsHelper.ConfigFetchError || SettingsHelper.FetchingConfig);

        SettingsHelper.CurrentServer = ServerFor(21);
        Assert.Equal(21, SettingsHelper.OpenVpnServerID);
        SettingsHelper.CurrentServer = ServerFor(11);
        Assert.Equal(-1, SettingsHelper.OpenVpnServerID);

        ApiManager.GetOpenVPNConfigs(999);
        Assert.True(SettingsHelper.ConfigFetchError);
        Assert.False(SettingsHelper.FetchingConfig);
    }

    [Fact]
    public void ConnectedTime_CountsFromEnteringConnected_Only()
    {
        OpenVPNManager manager = new OpenVPNManager();

        manager.ConnectionState = ConnectionStates.Connected;
        Assert.InRange(manager.ConnectionStart, DateTime.Now.AddSeconds(-5), DateTime.Now);
        manager.ConnectionState = ConnectionStates.Connected;
        // The test expects a second Connected, set while already Connected, to push
        // ConnectionStart more than twelve hours ahead instead of restamping it with the current
        // time.
        Assert.True(manager.ConnectionStart > DateTime.Now.AddHours(12));
    }
}
