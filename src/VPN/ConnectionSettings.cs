namespace Calrivel.VPN
{
    /// <summary>
    /// The VPN credentials that a connect attempt signs in with.
    /// </summary>
    public class ConnectionSettings
    {
        public string username;
        public string password;

        public ConnectionSettings(string username, string password)
        {
            this.username = username;
            this.password = password;
        }
    }
}
