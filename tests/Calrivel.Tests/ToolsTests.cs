/*
 * Exercises ApiManager's support request, IP check and update check against the test server, and
 * how each behaves once that server is disposed. The support test first writes a debug line and a
 * temporary image. The request attaches both files, and the test reads them back from the ticket
 * the server recorded.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using Calrivel;
using Calrivel.Networking;
using Calrivel.Resources;
using Calrivel.ViewModels;
using Xunit;

/// <summary>
/// The support request, the IP check and the update check.
/// </summary>
public class ToolsTests : ApiTest
{
    [Fact]
    public async Task SupportRequest_ReachesTheServerWithSubjectBodyAndBothAttachments()
    {
        Assert.Null(await SignIn("alice@example.com", "alice-secret"));
        // Writes into the log file next to the binaries, which becomes the first attachment below.
        AppCoordinator.DebugOutput("support test line");
        string image = Path.Combine(Path.GetTempPath(), "calrivel-shot.png");
        File.WriteAllText(image, "picture");

        string reply = await ApiManager.HelpScoutRequest("alice@example.com", "Alice Example", "It does not connect.", "Connection", new[] { Path.Combine(AppContext.BaseDirectory, "log"), image });

        Assert.Equal("Thank you. Your ticket #1 has been received.", reply);
        JsonObject ticket = Api.Tickets.Single();
        Assert.Equal("Connection", (string)ticket["subject"]);
        Assert.Equal("It does not connect.", (string)ticket["body"]);
        JsonArray attachments = ticket["attachments"].AsArray();
        Assert.Equal(new[] { "log", "calrivel-shot.png" }, attachments.Select(a => (string)a["name"]));
        Assert.Contains("support test line", (string)attachments[0]["content"]);
        Assert.Equal("picture", (string)attachments[1]["content"]);
    }

    [Fact]
    public async Task SupportRequest_Refused_ThrowsTheServersMessage()
    {
        // Without sign-in the request throws, carrying the server's refusal text as its message.
        Exception refused = await Assert.ThrowsAnyAsync<Exception>(() => ApiManager.HelpScoutRequest("alice@example.com", "Alice Example", "body", "subject", new string[0]));
        Assert.Equal("Sign in first.", refused.Message);
    }

    /// <summary>
    /// Treats the DebugMode property change as the sign that GetPublicIP has finished, and returns
    /// the page for its fields to be read.
    /// </summary>
    private static async Task<IPCheckViewModel> CheckIP()
    {
        IPCheckViewModel page = new IPCheckViewModel();
        TaskCompletionSource<bool> done = new();
        page.PropertyChanged += (sender, e) =>
        {
            if (e.PropertyName == "DebugMode")
                done.TrySetResult(true);
        };
        page.GetPublicIP();
        await Within(done.Task);
        return page;
    }

    [Fact]
    public async Task IPCheck_ShowsWhereTheTablePlacesThisMachine_AndFailsWhenTheServerIsDown()
    {
        IPCheckViewModel page = await CheckIP();
        Assert.Equal("127.0.0.1", page.PublicIP);
        Assert.Equal("Germany", page.Country);
        Assert.Equal("Frankfurt am Main", page.City);
        Assert.Equal("../Images/Flags/de.png", page.CountryFlag);
        Assert.Equal("", page.Message);

        // With the server gone, the page clears the IP and shows IP_CHECK_FAILED, and GeoIP
        // returns null.
        await Api.DisposeAsync();
        page = await CheckIP();
        Assert.Equal("", page.PublicIP);
        Assert.Equal(StaticStrings.IP_CHECK_FAILED, page.Message);
        Assert.Null(ApiManager.GeoIP());
    }

    [Fact]
    public async Task UpdateCheck_ReadsTheNewestVersion_DownloadStoresItsInstaller_AndFailsWhenDown()
    {
        Assert.True(ApiManager.UpdateCheck());
        Assert.Equal("1.1.0", SettingsHelper.latestversion);
        Assert.StartsWith("Faster server list.", SettingsHelper.releasenotes);

        Assert.True(ApiManager.DownloadLatest());
        // The installer stored in the temp Calrivel folder must have the same content as the
        // installer copy in the output folder.
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CalrivelSetup.exe")), File.ReadAllText(Path.Combine(Path.GetTempPath(), "Calrivel", "CalrivelSetup.exe")));

        await Api.DisposeAsync();
        // Both calls report false rather than throw once the server is down.
        Assert.False(ApiManager.UpdateCheck());
        Assert.False(ApiManager.DownloadLatest());
    }
}
