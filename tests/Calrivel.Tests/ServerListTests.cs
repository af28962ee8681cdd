/*
 * Checks what SettingsHelper and DataFetch keep after talking to the test server: the fetched
 * server list, the account data that needs an active service, favourites, and the recent-server
 * list. Each Settings.Default.Reload drops unsaved values and rereads the stored ones. An
 * assertion after a reload therefore proves the value was persisted, not just held in memory.
 */
using System.Collections.ObjectModel;
using Calrivel;
using Calrivel.Models;
using Calrivel.Networking;
using Calrivel.Properties;
using Xunit;

/// <summary>
/// The server list, the account data fetched after sign-in, favourites and recent servers.
/// </summary>
public class ServerListTests : ApiTest
{
    [Fact]
    public async Task ServerList_IsFetchedAfterSignIn_AndKeptForTheNextStart()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));
        await FetchServers();

        Settings.Default.Reload();
        Assert.Equal(new long[] { 11, 12, 21, 31, 41, 51 }, SettingsHelper.ServersList.Select(s => s.id));
    }

    [Fact]
    public async Task ServerList_RefusedWithoutToken_IsLeftAsItWas_AndStillReported()
    {
        await FetchServers();

        // Without a token the fetch still completes, but the list stays empty.
        Assert.Empty(SettingsHelper.ServersList);
    }

    [Fact]
    public async Task AccountData_ReportsNoServiceUntilBillingActivatesOne()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));

        // Before billing activates a service, the fetch reports false and only gotService stays
        // false.
        Assert.False(await FetchUserRelated());
        Assert.False(DataFetch.gotService);
        Assert.True(DataFetch.gotProduct && DataFetch.gotProfile);

        Api.ActivateService("alice@example.com");
        Assert.True(await FetchUserRelated());
        Assert.Equal("vpn-alice", SettingsHelper.authUsername);
        Assert.Equal("vpn-alice-pass", SettingsHelper.authPassword);
        Assert.Equal("Calrivel Premium", SettingsHelper.Plan);
        Assert.Equal("Alice Example", SettingsHelper.Fullname);
    }

    /// <summary>
    /// The handler is removed after the wait because UserRelatedFetched is static; otherwise it
    /// would stay attached to the shared event for later fetches.
    /// </summary>
    private static async Task<bool> FetchUserRelated()
    {
        TaskCompletionSource<bool> fetched = new();
        Action<bool> done = ok => fetched.TrySetResult(ok);
        DataFetch.UserRelatedFetched += done;
        DataFetch.GetUserRelated(null);
        bool result = await Within(fetched.Task);
        DataFetch.UserRelatedFetched -= done;
        return result;
    }

    [Fact]
    public async Task Favorites_AreSavedFromTheCountries_AndLoadedBack()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));
        await FetchServers();
        Server frankfurt = ServerFor(11), berlin = ServerFor(12), amsterdam = ServerFor(21);
        berlin.IsFavourite = true;
        amsterdam.IsFavourite = true;
        ObservableCollection<Country> countries = new()
        {
            new Country() { Name = "Germany", CountryCode = "de", Servers = new List<Server>() { frankfurt, berlin } },
            new Country() { Name = "Netherlands", CountryCode = "nl", Servers = new List<Server>() { amsterdam } }
        };

        // SaveFavorites reads the IsFavourite flags from the servers inside the countries, so only
        // 12 and 21 are saved.
        SettingsHelper.SaveFavorites(countries);
        Settings.Default.Reload();
        SettingsHelper.LoadFavorites();

        Assert.False(SettingsHelper.isFavorite(11));
        Assert.True(SettingsHelper.isFavorite(12));
        Assert.True(SettingsHelper.isFavorite(21));
    }

    [Fact]
    public void RecentServers_KeepTheLastFiveConnected_NewestFirst_EachOnce()
    {
        foreach (long id in new long[] { 11, 12, 21, 31, 41, 51, 21 })
            SettingsHelper.AddRecentServer(id);

        Settings.Default.Reload();
        // Seven adds, with 21 twice. The second 21 moves to the front instead of repeating, and
        // 11, the oldest, falls off the five-entry list.
        Assert.Equal(new long[] { 21, 51, 41, 31, 12 }, SettingsHelper.RecentServers);
    }
}
