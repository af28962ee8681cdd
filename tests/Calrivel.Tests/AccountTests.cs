using System.ComponentModel;
using Calrivel;
using Calrivel.Networking;
using Calrivel.Properties;
using Calrivel.ViewModels;
using Xunit;

/// <summary>
/// Start (internet check and saved sign-in) and the sign-in form.
/// </summary>
public class AccountTests : ApiTest
{
    [Fact]
    public void InternetCheck_ReachesTheApi_AndFailsWhenTheSettingPointsAtAClosedPort()
    {
        Assert.True(ApiManager.initializeInternet());

        PointAt("http://127.0.0.1:" + FreePort() + "/");
        Assert.False(ApiManager.initializeInternet());
    }

    [Fact]
    public async Task SignInForm_StoresTheAccount_WhichSignsInAgainAfterARestart()
    {
        LoginViewModel login = new LoginViewModel();
        TaskCompletionSource<bool> signedIn = new();
        Action done = () => signedIn.TrySetResult(true);
        // The handler is subscribed before the click, since the sign-in can finish any time after
        // it starts. It is removed afterwards because ApiManager's events are static and would
        // outlive the test.
        ApiManager.OnSignedIn += done;
        login.Email = "alice@example.com";
        login.Password = "alice-secret";
        login.SignInClickedAsync();
        Assert.True(login.IsSigningIn);
        await Within(signedIn.Task);
        ApiManager.OnSignedIn -= done;

        // Reload rereads the saved settings, as after a restart. The stored e-mail and password
        // must then sign in again, which SignIn reports as null.
        Settings.Default.Reload();
        Assert.Equal("alice@example.com", SettingsHelper.Username);
        Assert.NotNull(SettingsHelper.Token.access_token);
        Assert.Null(await SignIn(SettingsHelper.Username, SettingsHelper.Password));
    }

    [Fact]
    public async Task SignIn_WithAWrongPassword_ReportsTheServersMessage_AndStoresNothing()
    {
        Assert.Equal("The e-mail address or the password is wrong.", await SignIn("alice@example.com", "not-her-password"));
        Assert.Equal("", SettingsHelper.Username);
        Assert.Null(SettingsHelper.Token);
    }

    [Fact]
    public void SignInForm_RefusesAnEmptyOrMalformedEmailAndAShortPassword()
    {
        LoginViewModel login = new LoginViewModel();
        List<string> changed = new();
        login.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
        Assert.Equal(" ", login.PasswordChar);

        // Each of these must be rejected: an empty string, one with no @, one with no domain, one
        // with no dot in the domain, and one with a space inside.
        foreach (string email in new[] { "", "alice", "alice@", "alice@example", "al ice@example.com" })
        {
            login.Email = email;
            Assert.False(login.IsEmailValid, email);
        }
        login.Email = "alice@example.com";
        Assert.True(login.IsEmailValid);
        Assert.Contains("Email", changed);

        // Six characters is the shortest password accepted: 12345 fails and 123456 passes.
        login.Password = "12345";
        Assert.False(login.IsPasswordValid);
        login.Password = "123456";
        Assert.True(login.IsPasswordValid);
    }
}
