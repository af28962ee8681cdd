/*
 * Sets protocol, transport, general options and language through their page view models. It checks
 * that SettingsHelper reports each change and still holds it after Settings.Default.Reload. The
 * class does not derive from ApiTest, and its constructor resets the stored settings. xUnit builds
 * a new instance for each test, so every test starts from the defaults.
 */
using Calrivel;
using Calrivel.Extensions;
using Calrivel.Properties;
using Calrivel.Resources;
using Calrivel.ViewModels;
using Calrivel.VPN;
using Xunit;

/// <summary>
/// Protocol and transport, the general settings and the language, as their pages set them.
/// </summary>
public class SettingsTests
{
    public SettingsTests()
    {
        Settings.Default.Reset();
    }

    [Fact]
    public void ProtocolAndTransport_AreReportedAndSurviveARestart()
    {
        ProtocolPageViewModel page = new ProtocolPageViewModel();
        List<Protocols> reported = new();
        page.OnProtocolChange += protocol => reported.Add(protocol);

        page.ActiveProtocol = Protocols.WireGuard;
        page.OpenVPNTransport = Transports.TCP;

        Settings.Default.Reload();
        // Only the protocol change is reported; setting the transport does not raise
        // OnProtocolChange.
        Assert.Equal(new[] { Protocols.WireGuard }, reported);
        Assert.Equal(Protocols.WireGuard, SettingsHelper.Protocol);
        Assert.Equal(Transports.TCP, SettingsHelper.Transport);
    }

    [Fact]
    public void GeneralSettings_SurviveARestart_AndReportOnlyRealChanges()
    {
        GeneralSettingsViewModel page = new GeneralSettingsViewModel();
        int quickLaunchChanges = 0, promptChanges = 0;
        Action quickLaunch = () => quickLaunchChanges++, prompt = () => promptChanges++;
        SettingsHelper.OnQuickLaunchEnabledChanged += quickLaunch;
        SettingsHelper.OnPromptChanged += prompt;

        page.ConnectOnStartup = true;
        page.AutoConnectOnServerSelect = true;
        page.MinimizeOnExit = true;
        page.QuickLaunchEnabled = true;
        // Set twice on purpose: the second assignment changes nothing and must not raise
        // OnQuickLaunchEnabledChanged again.
        page.QuickLaunchEnabled = true;
        page.PromptOnExit = false;
        page.PromptOnServerSelect = true;

        // The handlers come off before the asserts because the events are static on SettingsHelper
        // and would outlive this test.
        SettingsHelper.OnQuickLaunchEnabledChanged -= quickLaunch;
        SettingsHelper.OnPromptChanged -= prompt;
        Settings.Default.Reload();
        Assert.True(SettingsHelper.ConnectOnStart && SettingsHelper.AutoConnectOnServerSelect && SettingsHelper.MinimizeOnExit && SettingsHelper.QuickLaunchEnabled);
        Assert.False(SettingsHelper.PromptOnExit);
        Assert.Equal(1, quickLaunchChanges);
        Assert.Equal(1, promptChanges);
    }

    /// <summary>
    /// Plays the page's part: it records each property name that StaticStrings notifies it of
    /// through OnPropertyChanged.
    /// </summary>
    private class Caller : INotify
    {
        public List<string> Changed = new();
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string property = "") => Changed.Add(property);
    }

    [Fact]
    public void Language_ChangesTheTexts_TellsTheirPages_AndSurvivesARestart()
    {
        GeneralSettingsViewModel page = new GeneralSettingsViewModel();
        Caller shown = new Caller();
        StaticStrings.GetInstance(shown);
        Assert.Equal(new[] { "00", "en", "de" }, page.Languages.Select(l => l.Code));

        page.CurrentLanguage = "de";
        Assert.Equal("Das VPN ist verbunden.", StaticStrings.STATUS_CONNECTED);
        Assert.Equal("Favoriten", StaticStrings.GetInstance(shown)["SERVERS_FAVORITES"]);
        // One language switch notifies the registered caller once, with the whole AppStrings
        // property.
        Assert.Equal(new[] { "AppStrings" }, shown.Changed);
        Settings.Default.Reload();
        Assert.Equal("de", page.CurrentLanguage);

        // Switching back restores the English texts.
        page.CurrentLanguage = "en";
        Assert.Equal("The VPN is connected.", StaticStrings.STATUS_CONNECTED);
    }
}
